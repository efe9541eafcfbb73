using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The permission manager
    /// </summary>
    public class PermissionManager
    {
        #region Contexts

        /// <summary>
        /// Fully qualified because the model namespace also has a Permissions type, used below for
        /// PermissionObjectTypes, and the short name would be ambiguous with both usings in place.
        /// </summary>
        private readonly CYNOVIK.Libraries.DAL.Config.Permissions permissionsContext;

        #endregion

        #region Core methods
        
        /// <summary>
        /// Manager constructor.
        /// </summary>
        /// <param name="connectionString">The connection string to the database</param>
        /// <param name="domainUser">the ids server replacement user</param>
        public PermissionManager(string connectionString, string domainUser)
        {
            // Unlike the other managers this one has no base class, so it has no shared cache and
            // every lookup goes straight to the data context.
            this.permissionsContext = new CYNOVIK.Libraries.DAL.Config.Permissions(connectionString, domainUser);
        }

        #endregion

        #region Get

        /// <summary>
        /// Gets a permission from the id.
        /// </summary>
        /// <returns>The searched permission</returns>
        public Permission GetById(int permissionId)
        {
            return this.permissionsContext.SelectById(permissionId);
        }

        /// <summary>
        /// Gets all the permissions of an object.
        /// </summary>
        /// <param name="objectType">The type of the object</param>
        /// <param name="objectId">The unique identifier of the object</param>
        /// <returns>A list of permissions</returns>
        public List<Permission> GetByObject(CYNOVIK.Libraries.Model.Config.Permissions.PermissionObjectTypes objectType, int objectId)
        {
            // The object type and the id are read together; the same id under a different object
            // type names a different object.
            return this.permissionsContext.SelectByObject(objectType, objectId);
        }

        /// <summary>
        /// Gets all the permissions associated to a specific role.
        /// </summary>
        /// <param name="role">The role</param>
        /// <returns>A list of permissions</returns>
        public List<Permission> GetByRole(Role role)
        {
            return this.permissionsContext.SelectByRole(role);
        }

        /// <summary>
        /// Gets all the permissions associated to a list of roles.
        /// </summary>
        /// <param name="roleIds">The unique identifiers of the roles</param>
        /// <returns>A list of permissions</returns>
        public List<Permission> GetByRoles(List<int> roleIds)
        {
            // Takes role ids rather than Role objects, so callers holding several roles need not
            // load each one first.
            return this.permissionsContext.SelectByRoles(roleIds);
        }

        /// <summary>
        /// Gets all the permissions associated to a role and an object.
        /// </summary>
        /// <param name="roleIds">The unique identifier of the role</param>
        /// <param name="objectType">The type of the object</param> 
        /// <param name="objectId">The unique identifier of the object</param> 
        /// <returns>A list of permissions</returns>
        public List<Permission> GetByRolesAndObject(List<int> roleIds, CYNOVIK.Libraries.Model.Config.Permissions.PermissionObjectTypes objectType, int objectId)
        {
            // Narrows the role lookup to one object; the result holds only permissions that match
            // both the roles and that object.
            return this.permissionsContext.SelectByRolesAndObject(roleIds, objectType, objectId);
        }

        /// <summary>
        /// Gets all the permissions associated to one or more roles and an object type.
        /// </summary>
        /// <param name="roleIds">The unique identifier of the roles</param>
        /// <param name="objectTypes">The object types</param>
        /// <returns>A list of permissions</returns>
        public List<Permission> GetByRolesAndObjectTypes(List<int> roleIds, List<CYNOVIK.Libraries.Model.Config.Permissions.PermissionObjectTypes> objectTypes)
        {
            return this.permissionsContext.SelectByRolesAndObjectTypes(roleIds, objectTypes);
        }

        #endregion
    }
}
