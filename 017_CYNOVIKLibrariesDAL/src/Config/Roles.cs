/*
 * Reads and writes roles through stored procedures. Each read goes through the private Query
 * helper, which folds joined role and user rows into one Role per run of equal RoleId. Insert and
 * Update run inside a TransactionScope. They write the role row first, then compare link lists by
 * Id so that only missing links to users, Active Directory groups and permissions are inserted and
 * dropped ones deleted. Methods prefixed WithoutTransaction open no scope of their own, so whether
 * their writes are atomic depends on the caller's transaction. The base class's connection string
 * and current user are handed to sibling Users, ActiveDirectoryGroups and Permissions objects, and
 * the user is sent as @domainUser on every write.
 */
using System;
using CYNOVIK.Libraries.Model.Config;
using System.Data.SqlClient;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using CYNOVIK.Libraries.Model.Config.Comparers;
using System.Transactions;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class Roles : Base.DataAccess
    {
        public Roles(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
        }

        public IList<Role> SelectAll(bool includeDeleted)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);

            return Query("cnfg_Roles_SelectAll", parameters).ToList();
        }

        public IList<Role> SelectAll(bool includeDeleted, int numberOfItems, int page, string s, string orderBy = "")
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);
            parameters.Add("@numberOfItems", numberOfItems);
            parameters.Add("@page", page);

            if (!String.IsNullOrEmpty(s))
            {
                parameters.Add("@s", s);
            }

            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                parameters.Add("@orderBy", orderBy);
            }

            return Query("cnfg_Roles_SelectAll", parameters).ToList();
        }

        public List<Role> SelectByMessageViewId(int messageViewId, bool includeDeleted)
        {
            DynamicParameters parameters = new DynamicParameters();

            parameters.Add("@messageViewId", messageViewId);
            parameters.Add("@includeDeleted", includeDeleted);

            // Returns Query's list as is, without the ToList copy the other selects make.
            return Query("cnfg_Roles_SelectByMessageViewId", parameters);
        }

        public IList<Role> SelectByUserId(int userId, bool includeDeleted)
        {
            DynamicParameters parameters = new DynamicParameters();

            parameters.Add("@userId", userId);
            parameters.Add("@includeDeleted", includeDeleted);

            return Query("cnfg_Roles_SelectByUserId", parameters).ToList();
        }
        
        public List<Role> SelectByActiveDirectoryGroupId(int activeDirectoryGroupId, bool includeDeleted)
        {
            DynamicParameters parameters = new DynamicParameters();

            parameters.Add("@activeDirectoryGroupId", activeDirectoryGroupId);
            parameters.Add("@includeDeleted", includeDeleted);

            return Query("cnfg_Roles_SelectByActiveDirectoryGroupId", parameters).ToList();
        }

        public int CountAllRoles(bool includeDeleted, string filter)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@includeDeleted", includeDeleted);

            if (!String.IsNullOrEmpty(filter))
            {
                parameters.Add("@s", filter);
            }

            return Count(parameters, "cnfg_Roles_CountAll");
        }

        /// <summary>
        /// Builds raw SqlParameters and its own command instead of DynamicParameters, and runs
        /// outside any TransactionScope. Only the role id and current user are sent; link rows are
        /// not touched here.
        /// </summary>
        public virtual void Delete(Role role)
        {
            SqlParameter roleId = new SqlParameter("@roleId", System.Data.SqlDbType.Int);
            roleId.Value = role.RoleId;
            SqlParameter domainUser = new SqlParameter("@domainUser", System.Data.SqlDbType.VarChar);
            domainUser.Value = currentUser;

            using (SqlConnection connection = GetSqlConnection())
            {
                using (SqlCommand command = GetSqlCommand(connection, "cnfg_Roles_Delete", new List<SqlParameter>()
                {
                    roleId,
                    domainUser
                }))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        public Role Insert(Role role, Guid correlationId)
        {
            Permissions permissions = new Permissions(connectionString, currentUser);

            DynamicParameters dynamicParameters = CreateDefaultInsertUpdateParameters(role, correlationId);
            Role result;

            using (SqlConnection connection = GetSqlConnection())
            {
                // Every connection opened inside this scope, including the ones Query and Execute
                // open, enlists in it. If an exception escapes before Complete, disposing the
                // scope rolls everything back.
                using (var scope = new TransactionScope())
                {
                    // First throws if the procedure returns no row. The row supplies the new
                    // RoleId, but Query gave it a fresh empty Users collection, so the caller's
                    // users, groups and permissions are copied onto it before the links are
                    // written.
                    result = Query("cnfg_Roles_Insert", dynamicParameters).First();
                    result.Users = role.Users;
                    result.ActiveDirectoryGroups = role.ActiveDirectoryGroups;
                    result.Permissions = role.Permissions;
                    // Passing null as the old list means every user and group on the role is
                    // inserted.
                    InsertOrUpdateUsersInRole(result, null, correlationId);
                    InsertOrUpdateActiveDirectoryGroupsInRole(result, null, correlationId);
                    result.Permissions = permissions.WithoutTransaction_InsertOrUpdateInRole(result.RoleId.Value, result.Permissions, null, correlationId);

                    scope.Complete();
                }
            }

            // Re-read after the scope has been disposed, so the returned Role shows the stored
            // state rather than the input object.
            return SelectById(result.RoleId.Value);
        }

        private DynamicParameters CreateDefaultInsertUpdateParameters(Role role, Guid correlationId)
        {
            DynamicParameters dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("@name", role.Name);
            dynamicParameters.Add("@description", role.Description);
            dynamicParameters.Add("@domainUser", currentUser);
            dynamicParameters.Add("@correlationId", correlationId);

            return dynamicParameters;
        }

        /// <summary>
        /// The true flag makes any call to this overload a compile error. It only forwards with a
        /// newly generated sequential Guid.
        /// </summary>
        [Obsolete("Use insert with correlation id", true)]
        public virtual Role Insert(Role role)
        {
            return Insert(role, (Guid)SequentialGuid.NewSequentialGuid());
        }

        public Role Update(Role role, Guid correlationId)
        {
            Users users = new Users(connectionString, currentUser);
            ActiveDirectoryGroups activeDirectoryGroups = new ActiveDirectoryGroups(connectionString, currentUser);
            Permissions permissions = new Permissions(connectionString, currentUser);

            DynamicParameters dynamicParameters = CreateDefaultInsertUpdateParameters(role, correlationId);
            dynamicParameters.Add("@roleId", role.RoleId);
            dynamicParameters.Add("@isActive", role.IsActive);
            dynamicParameters.Add("@isDeleted", role.IsDeleted);

            using (var scope = new TransactionScope())
            {
                // Fetch the old items before we delete them
                List<User> oldUsers = users.SelectByRoleId(role.RoleId.Value, true).ToList();
                // Passing true includes deleted links, so links the procedure returns as deleted
                // also count as existing in the comparisons below.
                List<ActiveDirectoryGroup> oldActiveDirectoryGroups = activeDirectoryGroups.SelectByRoleId(role.RoleId.Value, true);
                List<Permission> oldPermissions = permissions.SelectByRole(role);

                // The returned row is ignored; FirstOrDefault lets the update succeed even when
                // the procedure returns nothing.
                Query("cnfg_Roles_Update", dynamicParameters).FirstOrDefault();

                // Deletes first
                DeleteUsersInRole(role, oldUsers, correlationId);
                DeleteActiveDirectoryGroupsInRole(role, oldActiveDirectoryGroups, correlationId);
                // Permissions does its own comparison of the new list against oldPermissions.
                permissions.WithoutTransaction_Delete(role.Permissions, oldPermissions, correlationId);
                // Inserts/updates
                InsertOrUpdateUsersInRole(role, oldUsers, correlationId);
                InsertOrUpdateActiveDirectoryGroupsInRole(role, oldActiveDirectoryGroups, correlationId);
                // Unlike Insert, the returned permission list is discarded, because SelectById
                // below re-reads the role.
                permissions.WithoutTransaction_InsertOrUpdateInRole(role.RoleId.Value, role.Permissions, oldPermissions, correlationId);

                scope.Complete();
            }

            return SelectById(role.RoleId.Value);
        }

        [Obsolete("Use update with correlation id", true)]
        public virtual Role Update(Role role)
        {
            return Update(role, (Guid)SequentialGuid.NewSequentialGuid());
        }

        /// <summary>
        /// Only adds links, never removes them. Roles already in oldRoles are skipped by RoleId.
        /// For example, roles {1,2,3} with oldRoles {2} inserts links for 1 and 3. A null or empty
        /// roles list returns without writing anything.
        /// </summary>
        internal void WithoutTransaction_InsertOrUpdateRolesInMessageView(int messageViewId, List<Role> roles, List<Role> oldRoles, Guid correlationId)
        {
            if (roles == null || roles.Count == 0) return;
            if (oldRoles == null) oldRoles = new List<Role>();

            foreach (var role in roles)
            {
                if (!oldRoles.Contains(role, new Role_Id_Comparer()))
                {
                    WithoutTransaction_InsertRoleInMessageView(role.RoleId.Value, messageViewId, correlationId);
                }
            }
        }

        /// <summary>
        /// Deletes each old link whose RoleId is absent from roles. For example, old {1,2} and new
        /// {2,3} deletes only 1. A null roles list counts as empty, so every old link is deleted.
        /// oldRoles itself must not be null.
        /// </summary>
        internal void WithoutTransaction_DeleteRolesInMessageView(int messageViewId, List<Role> roles, List<Role> oldRoles, Guid correlationId)
        {
            if (roles == null) roles = new List<Role>();

            foreach (var oldRole in oldRoles.Except(roles, new Role_Id_Comparer()).ToList())
            {
                var roleId = oldRole.RoleId.Value;
                WithoutTransaction_DeleteRoleInMessageView(roleId, messageViewId, correlationId);
            }
        }

        /// <summary>
        /// Writes one role to message view link through the base Execute, with no transaction of
        /// its own.
        /// </summary>
        internal void WithoutTransaction_InsertRoleInMessageView(int roleId, int messageViewId, Guid correlationId)
        {
            DynamicParameters dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("@roleId", roleId);
            dynamicParameters.Add("@messageViewId", messageViewId);
            dynamicParameters.Add("@domainUser", currentUser);
            dynamicParameters.Add("@correlationId", correlationId);

            Execute(dynamicParameters, "cnfg_RolesInMessageViews_Insert");
        }

        internal void WithoutTransaction_DeleteRoleInMessageView(int roleId, int messageViewId, Guid correlationId)
        {
            DynamicParameters dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("@roleId", roleId);
            dynamicParameters.Add("@messageViewId", messageViewId);
            dynamicParameters.Add("@domainUser", currentUser);
            dynamicParameters.Add("@correlationId", correlationId);

            Execute(dynamicParameters, "cnfg_RolesInMessageViews_Delete");
        }

        /// <summary>
        /// Compile-time error to call. A null roleId would throw at .Value.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public virtual Role SelectByKey(int? roleId)
        {
            return SelectById(roleId.Value);
        }

        public Role SelectById(int roleId)
        {
            DynamicParameters dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("@roleId", roleId);

            // Reads through cnfg_Roles_SelectByKey and returns null when no row comes back.
            return Query("cnfg_Roles_SelectByKey", dynamicParameters).FirstOrDefault();
        }

        public virtual Role SelectByName(string name)
        {
            DynamicParameters dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("@roleName", name);

            return Query("cnfg_Roles_SelectByName", dynamicParameters).FirstOrDefault();
        }

        /// <summary>
        /// Runs a procedure whose rows carry role columns followed by user columns. Dapper splits
        /// each row at the UserId column: columns before it map to the Role, and columns from it on
        /// map to the User.
        /// </summary>
        private List<Role> Query(string procedureName, DynamicParameters p)
        {
            Role currentRole = null;
            List<Role> roles = new List<Role>();

            using (SqlConnection connection = GetSqlConnection())
            {
                // Dapper's own return value is discarded; results are gathered by the closure into
                // roles. Dapper buffers by default, so every row has passed through map before
                // this call returns.
                connection.Query<Role, User, Role>(procedureName,
                    map: (r, u) =>
                    {
                        // Grouping compares only with the previous row, so a role's rows must
                        // arrive consecutively. For example, rows (R1,U5), (R1,U7), (R2,no user)
                        // give R1 with users 5 and 7, and R2 with an empty Users collection. If R1
                        // came again after R2, a second R1 object would be added.
                        if (currentRole == null || currentRole.RoleId != r.RoleId)
                        {
                            r.Users = new System.Collections.ObjectModel.Collection<User>();
                            roles.Add(r);
                            currentRole = r;
                        }

                        // When Dapper maps the user part of a row to null, the role keeps its
                        // empty Users collection.
                        if (u != null)
                        {
                            currentRole.Users.Add(u);
                        }

                        return currentRole;
                    },
                    param: p,
                    splitOn: "UserId",
                    commandType: CommandType.StoredProcedure);
            }

            return roles;
        }

        private void DeleteUsersInRole(Role role, List<User> oldUsers, Guid correlationId)
        {
            // Except gives the old users missing from the new list, matched by UserId. A null
            // role.Users counts as empty.
            foreach (User user in oldUsers.Except(role.Users ?? Enumerable.Empty<User>(), new User_Id_Comparer()).ToList())
            {
                DynamicParameters dynamicParameters = new DynamicParameters();
                dynamicParameters.Add("@userId", user.UserId.Value);
                dynamicParameters.Add("@roleId", role.RoleId.Value);
                dynamicParameters.Add("@domainUser", currentUser);
                dynamicParameters.Add("@correlationId", correlationId);

                Execute(dynamicParameters, "cnfg_UsersInRoles_DeleteByUserIdAndRoleId");
            }
        }

        /// <summary>
        /// Inserts only users whose UserId is not already in oldUsers; it never deletes. For
        /// example, users {4,9} with old {9} inserts 4 only. A null or empty role.Users returns
        /// immediately.
        /// </summary>
        private void InsertOrUpdateUsersInRole(Role role, List<User> oldUsers, Guid correlationId)
        {
            if (role.Users == null || role.Users.Count == 0) return;
            if (oldUsers == null) oldUsers = new List<User>();

            foreach (User user in role.Users)
            {
                if (!oldUsers.Contains(user, new User_Id_Comparer()))
                {
                    DynamicParameters dynamicParameters = new DynamicParameters();
                    // The nullable UserId and RoleId are passed without .Value, unlike the delete
                    // path, so a missing id goes to the procedure as a null parameter rather than
                    // throwing here.
                    dynamicParameters.Add("@userId", user.UserId);
                    dynamicParameters.Add("@roleId", role.RoleId);
                    dynamicParameters.Add("@domainUser", currentUser);
                    dynamicParameters.Add("@correlationId", correlationId);

                    Execute(dynamicParameters, "cnfg_UsersInRoles_Insert");
                }
            }
        }

        /// <summary>
        /// Unlike DeleteUsersInRole, role.ActiveDirectoryGroups is not defaulted, so it must not be
        /// null: Except throws ArgumentNullException. ToList materialises the difference before any
        /// delete runs.
        /// </summary>
        private void DeleteActiveDirectoryGroupsInRole(Role role, List<ActiveDirectoryGroup> oldActiveDirectoryGroups, Guid correlationId)
        {
            foreach (var activeDirectoryGroup in oldActiveDirectoryGroups.Except(role.ActiveDirectoryGroups, new ActiveDirectoryGroup_Id_Comparer()).ToList())
            {
                DynamicParameters dynamicParameters = new DynamicParameters();
                dynamicParameters.Add("@activeDirectoryGroupId", activeDirectoryGroup.ActiveDirectoryGroupId.Value);
                dynamicParameters.Add("@roleId", role.RoleId.Value);
                dynamicParameters.Add("@domainUser", currentUser);
                dynamicParameters.Add("@correlationId", correlationId);

                Execute(dynamicParameters, "cnfg_ActiveDirectoryGroupsInRoles_Delete");
            }
        }

        /// <summary>
        /// Mirrors InsertOrUpdateUsersInRole for Active Directory groups, matched by
        /// ActiveDirectoryGroupId. For example, groups {2,5} with old {2} inserts only 5.
        /// </summary>
        private void InsertOrUpdateActiveDirectoryGroupsInRole(Role role, List<ActiveDirectoryGroup> oldActiveDirectoryGroups, Guid correlationId)
        {
            if (role.ActiveDirectoryGroups == null || role.ActiveDirectoryGroups.Count == 0) return;
            if (oldActiveDirectoryGroups == null) oldActiveDirectoryGroups = new List<ActiveDirectoryGroup>();

            foreach (var activeDirectoryGroup in role.ActiveDirectoryGroups)
            {
                if (!oldActiveDirectoryGroups.Contains(activeDirectoryGroup, new ActiveDirectoryGroup_Id_Comparer()))
                {
                    DynamicParameters dynamicParameters = new DynamicParameters();
                    dynamicParameters.Add("@roleId", role.RoleId);
                    dynamicParameters.Add("@activeDirectoryGroupId", activeDirectoryGroup.ActiveDirectoryGroupId);
                    dynamicParameters.Add("@domainUser", currentUser);
                    dynamicParameters.Add("@correlationId", correlationId);

                    Execute(dynamicParameters, "cnfg_ActiveDirectoryGroupsInRoles_Insert");
                }
            }
        }
    }
}
