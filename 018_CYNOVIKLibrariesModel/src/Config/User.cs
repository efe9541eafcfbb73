using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A user of the product with the roles that give the user permissions.
    /// </summary>
    [Serializable]
    public class User : StandardItem
    {
        #region Public Properties

        public int? UserId { get; set; }

        public string Domain { get; set; }

        /// <summary>
        /// DomainName and UserName are the names the data access uses for Domain and Name.
        /// </summary>
        [JsonIgnore]
        public string DomainName
        {
            get { return Domain; }
            set { Domain = value; }
        }

        [JsonIgnore]
        public string UserName
        {
            get { return Name; }
            set { Name = value; }
        }

        /// <summary>
        /// DOMAIN\name, the name the user signs in with.
        /// </summary>
        public string DomainUserName { get; set; }

        public string MailAddress { get; set; }

        public IList<Role> Roles { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return UserId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.User;
        }

        #endregion
    }
}
