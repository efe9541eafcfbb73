using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// An Active Directory group whose members get the group's roles.
    /// </summary>
    [Serializable]
    public class ActiveDirectoryGroup : StandardItem
    {
        #region Public Properties

        public int? ActiveDirectoryGroupId { get; set; }

        public string Domain { get; set; }

        /// <summary>
        /// DomainName and GroupName are the names the data access uses for Domain and Name.
        /// </summary>
        [JsonIgnore]
        public string DomainName
        {
            get { return Domain; }
            set { Domain = value; }
        }

        [JsonIgnore]
        public string GroupName
        {
            get { return Name; }
            set { Name = value; }
        }

        /// <summary>
        /// DOMAIN\name of the group.
        /// </summary>
        public string DomainGroupName { get; set; }

        public IList<Role> Roles { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return ActiveDirectoryGroupId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.ActiveDirectoryGroup;
        }

        #endregion
    }
}
