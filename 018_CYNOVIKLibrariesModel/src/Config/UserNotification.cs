using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A message shown to users between StartDate and EndDate.
    /// </summary>
    [Serializable]
    public class UserNotification : ConfigCreatedChangedItem
    {
        #region Public Properties

        public int? UserNotificationId { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        public UserNotificationStatus Status { get; set; }

        public bool IsPromoted { get; set; }

        public bool IsGlobal { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        /// <summary>
        /// The roles that see the notification when it is not global.
        /// </summary>
        public List<Role> Roles { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return UserNotificationId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.UserNotification;
        }

        #endregion
    }
}
