/*
 * Groups users, Active Directory groups and permissions under one standard item, identified by
 * RoleId and tagged as ConfigItemTypes.Role.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A set of users and Active Directory groups that share permissions.
    /// </summary>
    [Serializable]
    public class Role : StandardItem
    {
        #region Public Properties

        public int? RoleId { get; set; }

        public IList<User> Users { get; set; }

        /// <summary>
        /// These are the role's permission trees. Permission.IsPermitted checks such a list and
        /// returns false when the list is null or empty.
        /// </summary>
        public List<Permission> Permissions { get; set; }

        public List<ActiveDirectoryGroup> ActiveDirectoryGroups { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return RoleId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Role;
        }

        #endregion
    }
}
