using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config.Permissions;
using System.Linq;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A permission of a role on an object type or one object. Permissions form a tree through
    /// ParentPermissionId and Permissions.
    /// </summary>
    [Serializable]
    public class Permission : ConfigCreatedChangedItem
    {
        #region Public Properties

        public int? PermissionId { get; set; }

        public int? ParentPermissionId { get; set; }

        public int? RoleId { get; set; }

        public PermissionObjectTypes ObjectType { get; set; }

        /// <summary>
        /// The object the permission is given on; null gives it on every object of ObjectType.
        /// </summary>
        public int? ObjectId { get; set; }

        public bool Permitted { get; set; }

        public List<Permission> Permissions { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return PermissionId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Permission;
        }

        /// <summary>
        /// True when any permission in the trees is permitted on the object type and, when an object id
        /// is given, on that object or on every object of the type. The roles of a user add up, so one
        /// permitted permission is enough; a null or empty list permits nothing.
        /// </summary>
        public static bool IsPermitted(List<Permission> permissions, PermissionObjectTypes objectType, int? objectId = null)
        {
            if (permissions == null)
            {
                return false;
            }

            return permissions.Any(p =>
                (p.Permitted && p.ObjectType == objectType && (!objectId.HasValue || !p.ObjectId.HasValue || p.ObjectId == objectId))
                || IsPermitted(p.Permissions, objectType, objectId));
        }

        #endregion
    }
}
