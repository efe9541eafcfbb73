using Dapper;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class Permissions : DataAccess
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Permissions"/> class.
        /// </summary>
        public Permissions(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        { }
        #endregion

        #region Select
        /// <summary>
        /// Returns a permission by its id.
        /// </summary>
        /// <param name="permissionId"></param>
        public Model.Config.Permission SelectById(int permissionId)
        {
            var p = new DynamicParameters();
            p.Add("@permissionId", permissionId);

            // The procedure's rows are rebuilt from the requested row. SingleOrDefault throws if
            // more than one row has the requested id, and returns null if there is none.
            List<Model.Config.Permission> rows;
            using (var conn = GetSqlConnection())
            {
                rows = conn.Query<Model.Config.Permission>("cnfg_Permissions_SelectById", p, commandType: CommandType.StoredProcedure, buffered: true).ToList();
            }
            var permission = rows.SingleOrDefault(r => r.PermissionId == permissionId);
            if (permission != null)
            {
                permission.Permissions = SetRecursiveChildrenPermissions(rows, permission.PermissionId);
            }
            return permission;
        }

        /// <summary>
        /// Returns a list of all the child permissions for a role.
        /// </summary>
        /// <param name="role"></param>
        public List<Model.Config.Permission> SelectByRole(Role role)
        {
            var p = new DynamicParameters();
            // RoleId must have a value, otherwise .Value throws InvalidOperationException.
            p.Add("@roleId", role.RoleId.Value);

            return Query(p, "cnfg_Permissions_SelectByRoleId");
        }

        /// <summary>
        /// Returns a list of the top level permission for a collection of roles.
        /// </summary>
        /// <param name="roleIds"></param>
        public List<Model.Config.Permission> SelectByRoles(List<int> roleIds)
        {
            var p = new DynamicParameters();
            p.AddIdTable(roleIds, "roleIds");
            return Query(p, "cnfg_Permissions_SelectByRoles");
        }

        /// <summary>
        /// Returns a list of the top level permission for a collection of roles
        /// and of certian permission object types.
        /// </summary>
        /// <param name="roleIds"></param>
        /// <param name="objectTypes"></param>
        public List<Model.Config.Permission> SelectByRolesAndObjectTypes(List<int> roleIds, List<Model.Config.Permissions.PermissionObjectTypes> objectTypes)
        {
            var p = new DynamicParameters();
            p.AddIdTable(roleIds, "roleIds");
            // The enum values are sent as their integer codes, so the table parameter matches the
            // int values stored in the database.
            p.AddIdTable(objectTypes.Select(ot => (int)ot), "objectTypes");

            return Query(p, "cnfg_Permissions_SelectByRolesAndObjectTypes");
        }


        /// <summary>
        /// Gets a list of permissions by roles and the object type and id.
        /// </summary>
        /// <param name="roleIds"></param>
        /// <param name="objectType"></param>
        /// <param name="objectId"></param>
        public List<Model.Config.Permission> SelectByRolesAndObject(List<int> roleIds, Model.Config.Permissions.PermissionObjectTypes objectType, int objectId)
        {
            var p = new DynamicParameters();
            p.AddIdTable(roleIds, "roleIds");
            p.Add("@objectType", (int)objectType);
            p.Add("@objectId", objectId);

            return Query(p, "cnfg_Permissions_SelectByRolesAndObjectId");
        }

        /// <summary>
        /// Returns all permissions references the object type and id.
        /// </summary>
        public List<Model.Config.Permission> SelectByObject(Model.Config.Permissions.PermissionObjectTypes objectType, int objectId)
        {
            var p = new DynamicParameters();
            p.Add("@objectType", (int)objectType);
            p.Add("@objectId", objectId);

            return Query(p, "cnfg_Permissions_SelectByObjectId");
        }



        #endregion

        #region Insert/Update/Delete
        /// <summary>
        /// Insert or update all the roles to the specified object.
        /// </summary>
        /// <param name="objectType"></param>
        /// <param name="objectId"></param>
        /// <param name="roles"></param>
        internal void WithoutTransaction_InsertOrUpdateInRolesInObject(Model.Config.Permissions.PermissionObjectTypes objectType, int objectId, List<Role> roles, List<Role> oldRoles, Guid correlationId)
        {
            // Null lists are treated as empty, so a null new list saves nothing.
            if (roles == null)
            {
                roles = new List<Role>();
            }
            if (oldRoles == null)
            {
                oldRoles = new List<Role>();
            }

            foreach (var role in roles)
            {
                // The RoleId is pushed down the whole tree. The object type and id below are set
                // on top-level permissions only, so child nodes keep their own values.
                SetRoleId(role.Permissions, role.RoleId.Value);

                foreach (var perm in role.Permissions)
                {
                    perm.ObjectType = objectType;
                    perm.ObjectId = objectId;
                }

                // Old permissions from every old entry with this RoleId are merged into one list.
                // Only these are compared against this role's new tree.
                var allOldPermissionsInRole = oldRoles.Where(or => or.RoleId == role.RoleId).SelectMany(or => or.Permissions).ToList();
                WithoutTransaction_InsertOrUpdate(role.Permissions, allOldPermissionsInRole, correlationId);
            }
        }

        /// <summary>
        /// Insert or update a list of permissions to a role.
        /// </summary>
        /// <param name="roleId"></param>
        /// <param name="permissions"></param>
        internal List<Model.Config.Permission> WithoutTransaction_InsertOrUpdateInRole(int roleId, List<Model.Config.Permission> permissions, List<Model.Config.Permission> oldPermissions, Guid correlationId)
        {
            SetRoleId(permissions, roleId);

            return WithoutTransaction_InsertOrUpdate(permissions, oldPermissions, correlationId);
        }

        internal List<Model.Config.Permission> WithoutTransaction_InsertOrUpdate(List<Model.Config.Permission> permissions, List<Model.Config.Permission> oldPermissions, Guid correlationId)
        {
            if (permissions == null)
            {
                // An empty list is returned for null input so callers can always enumerate the
                // result.
                return new List<Model.Config.Permission>();
            }
            if (oldPermissions == null)
            {
                oldPermissions = new List<Model.Config.Permission>();
            }

            var oldAllPermissions = GetAllPermissions(oldPermissions);

            return WithoutTransaction_InsertOrUpdateInternal(null, permissions, oldAllPermissions, correlationId);
        }

        /// <summary>
        /// Sets the role id for all the permissions in the list and their children.
        /// </summary>
        internal void SetRoleId(List<Model.Config.Permission> permissions, int? roleId)
        {
            if (permissions != null)
            {
                foreach (var p in permissions)
                {
                    p.RoleId = roleId;

                    SetRoleId(p.Permissions, roleId);
                }
            }
        }

        /// <summary>
        /// Deletes, per role, the old permissions whose ids are not in the new list.
        /// </summary>
        internal void WithoutTransaction_DeleteInRolesInObject(List<Role> roles, List<Role> oldRoles, Guid correlationId)
        {
            foreach (var oldRole in oldRoles)
            {
                // SingleOrDefault throws if the new list holds the same RoleId twice.
                var roleWithSameId = roles.SingleOrDefault(r => r.RoleId == oldRole.RoleId);
                if (roleWithSameId != null)
                {
                    WithoutTransaction_Delete(roleWithSameId.Permissions, oldRole.Permissions, correlationId);
                }
                else
                {
                    // A role missing from the new list has all of its old permissions deleted,
                    // because the new list is treated as empty.
                    WithoutTransaction_Delete(null, oldRole.Permissions, correlationId);
                }
            }

        }

        /// <summary>
        /// Deletes the old permissions whose ids are not in the new list.
        /// </summary>
        internal void WithoutTransaction_Delete(List<Model.Config.Permission> permissions, List<Model.Config.Permission> oldPermissions, Guid correlationId)
        {
            // An empty or null old list means nothing can have been dropped. This returns before
            // the new tree is flattened.
            if (oldPermissions == null || oldPermissions.Count == 0)
            {
                return;
            }

            var allPermissions = GetAllPermissions(permissions);
            var allOldPermissions = GetAllPermissions(oldPermissions);

            // Any old node whose id no longer appears anywhere in the new tree is hard deleted.
            // Nodes that moved elsewhere in the tree keep their rows.
            foreach (var p in allOldPermissions.Except(allPermissions, new Permission_Id_Comparer()))
            {
                DeleteHard_Permission(p, correlationId);

                // Children in the old list that pointed at the deleted row lose their parent link.
                // Only these in-memory old objects are affected, not the new tree.
                foreach (var change in allOldPermissions.Where(fg => fg.ParentPermissionId == p.PermissionId))
                {
                    change.ParentPermissionId = null;
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Clears all permission ids in the array.
        /// </summary>
        internal void ClearPermissionIds(List<Model.Config.Permission> permissions)
        {
            // Ids are cleared through the whole subtree. A saved tree whose ids are cleared is
            // inserted as new rows by the save path.
            if (permissions != null)
            {
                foreach (var p in permissions)
                {
                    p.PermissionId = null;
                    ClearPermissionIds(p.Permissions);
                }
            }
        }

        /// <summary>
        /// Returns a list of all permissions in the tree including the ones passed in.
        /// </summary>
        private List<Model.Config.Permission> GetAllPermissions(List<Model.Config.Permission> permissions)
        {
            var allPermissions = new List<Model.Config.Permission>();

            if (permissions == null)
            {
                return allPermissions;
            }

            allPermissions.AddRange(permissions);
            foreach (var p in permissions)
            {
                allPermissions.AddRange(GetAllPermissions(p.Permissions));
            }

            return allPermissions;
        }

        /// <summary>
        /// Helper method to recursively save permissions.
        /// </summary>
        private List<Model.Config.Permission> WithoutTransaction_InsertOrUpdateInternal(int? parentPermissionId, List<Model.Config.Permission> permissions, List<Model.Config.Permission> oldAllPermissions, Guid correlationId)
        {
            if (permissions == null)
            {
                return null;
            }

            foreach (var permission in permissions)
            {
                // The parent id is taken from the node's position in the new tree, which overrides
                // any value the caller set. Root-level permissions get null.
                permission.ParentPermissionId = parentPermissionId;

                if (permission.PermissionId.HasValue)
                {
                    var idComparer = new Permission_Id_Comparer();
                    var dataComparer = new Permission_Data_Comparer();
                    // The old set is the flattened whole old tree, so a permission moved under
                    // another parent is still matched by id. SingleOrDefault throws if two old
                    // nodes share an id.
                    var oldPermission = oldAllPermissions.SingleOrDefault(fg => idComparer.Equals(fg, permission));
                    // Update runs only when the permission has no old counterpart or its data
                    // differs. Unchanged rows cause no database write.
                    if (oldPermission == null || !dataComparer.Equals(permission, oldPermission))
                    {
                        Update(permission, correlationId);
                    }
                }
                else
                {
                    permission.PermissionId = Insert(permission, correlationId).PermissionId;
                }

                // Children are saved only after the parent has a PermissionId, because each child
                // row stores it as its parent. A new subtree is inserted top-down. For example, a
                // new root gets id 7 and then its two new children are inserted with parent 7.
                permission.Permissions = WithoutTransaction_InsertOrUpdateInternal(permission.PermissionId.Value, permission.Permissions, oldAllPermissions, correlationId);
            }

            return permissions;
        }

        /// <summary>
        /// Hard deletes a permission.
        /// </summary>
        /// <param name="permission"></param>
        private void DeleteHard_Permission(Model.Config.Permission permission, Guid correlationId)
        {
            var p = new DynamicParameters();
            // A permission that was never saved has no id and throws here.
            p.Add("@permissionId", permission.PermissionId.Value);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            Execute(p, "cnfg_Permissions_DeleteHard");
        }

        /// <summary>
        /// Updates a permission. Returns the updated permission.
        /// </summary>
        /// <param name="permission"></param>
        private Model.Config.Permission Update(Model.Config.Permission permission, Guid correlationId)
        {
            var p = CreateDefaultParameters(permission, correlationId);
            p.Add("@permissionId", permission.PermissionId.Value);
            // The result is read only to make sure exactly one row comes back. The passed-in
            // object is returned unchanged.
            Query(p, "cnfg_Permissions_Update", permission.ParentPermissionId).Single();

            return permission;
        }

        /// <summary>
        /// Inserts a permissions. Returns the inserted permission with its new assigend id.
        /// </summary>
        /// <param name="permission"></param>
        private Model.Config.Permission Insert(Model.Config.Permission permission, Guid correlationId)
        {
            var p = CreateDefaultParameters(permission, correlationId);
            var inserted = Query(p, "cnfg_Permissions_Insert", permission.ParentPermissionId).Single();
            // The new id is written onto the caller's object.
            // WithoutTransaction_InsertOrUpdateInternal then uses it as the parent id for the
            // children.
            permission.PermissionId = inserted.PermissionId;

            return permission;
        }

        /// <summary>
        /// Creates the default parameters used for inserting or updating a permission.
        /// </summary>
        private DynamicParameters CreateDefaultParameters(Model.Config.Permission permission, Guid correlationId)
        {
            var p = new DynamicParameters();
            if (permission.ParentPermissionId.HasValue)
            {
                p.Add("@parentPermissionId", permission.ParentPermissionId.Value);
            }
            else
            {
                // The DbType is given explicitly so a null value is still sent with a type.
                p.Add("@parentPermissionId", null, DbType.Int32);
            }   
            if (permission.RoleId.HasValue)
            {
                p.Add("@roleId", permission.RoleId.Value);
            }
            else
            {
                p.Add("@roleId", null, DbType.Int32);
            }           
            p.Add("@objectType", (int)permission.ObjectType, DbType.Int32);
            // If the object type carries PermissionHasObjectIdAttribute, a missing ObjectId throws
            // instead of storing null. This check runs only when ObjectId is null.
            var objectIdAttribute = Enums.GetAttributeOfType<Model.Config.Permissions.PermissionHasObjectIdAttribute>(permission.ObjectType, false);
            if (permission.ObjectId.HasValue)
            {              
                p.Add("@objectId", permission.ObjectId.Value);
            }
            else
            {
                if (objectIdAttribute != null)
                {
                    throw new Model.Config.Permissions.PermissionMissingObjectIdException(string.Format("No object id was found for object type {0}, this object type requires an id", permission.ObjectType));
                }
                else
                {
                    p.Add("@objectId", null, DbType.Int32);
                }
            }
            p.Add("@permitted", permission.Permitted);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            return p;
        }
        #endregion

        #region Query

        #region Query

        /// <summary>
        /// Query the stored procedure and sets recurisve childeren permissions.
        /// </summary>
        private List<Model.Config.Permission> Query(DynamicParameters p, string procedureName, int? parentPermissionId = null)
        {
            var permissions = new List<Model.Config.Permission>();
            using (var conn = GetSqlConnection())
            {
                // The rows are fully buffered and the connection is closed before the tree is
                // built.
                permissions = conn.Query<Model.Config.Permission>(procedureName, p, commandType: CommandType.StoredProcedure, buffered: true).ToList();
            }
            // Rows arrive flat and are rebuilt into a tree starting at parentPermissionId. With
            // the default null, only root rows come back at the top level. Insert and Update pass
            // the saved permission's parent id instead, so the single returned row is matched by
            // its parent. That lets .Single() succeed for a child row.
            return SetRecursiveChildrenPermissions(permissions, parentPermissionId);
        }

        /// <summary>
        /// Helper method to recursivly set the chrildren of each permission.
        /// </summary>
        private List<Model.Config.Permission> SetRecursiveChildrenPermissions(List<Model.Config.Permission> permissions, int? parentPermissionId)
        {
            if (permissions == null)
            {
                return null;
            }

            var filteredPermissions = new List<Model.Config.Permission>();
            // A row is kept here only if its ParentPermissionId equals the level's parent id. A
            // row whose parent is not in the result set is never attached and is dropped silently.
            foreach (var permission in permissions.Where(fg => fg.ParentPermissionId == parentPermissionId))
            {
                filteredPermissions.Add(permission);

                permission.Permissions = SetRecursiveChildrenPermissions(permissions, permission.PermissionId);
            }

            return filteredPermissions;
        }
        #endregion

        #endregion
    }
}
