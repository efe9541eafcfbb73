using CYNOVIK.Libraries.Model.Config.Permissions;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    // Message Containers
    
    /// <summary>
    /// Fatter ConfigDeletedItem. Implements the most properties that most container items have
    /// </summary>
    
    public abstract class MessageView : StandardItem
    {
        #region Public Properties

        /// <summary>
        /// Left out of JSON, so the id does not travel in serialized views and reads back as null.
        /// </summary>
        [JsonIgnore]
        public int? MessageViewId { get; set; }

        /// <summary>
        /// Message View Type to distinguish each message view between, as different containers could define different rendering.
        /// </summary>
        public MessageViewType MessageViewType { get; set; }

        /// <summary>
        /// The permissions defining if the user is permitted to access a specific message view and its corresponding feature based on its roles.
        /// </summary>
        public List<Permission> UserPermissions { get; set; }

        /// <summary>
        /// Returns <c>true</c> if the user with the specific permissions is permitted to 
        /// access the object type and the possible child and global permissions.
        /// </summary>
        /// <param name="objectType"></param>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public bool IsPermitted(PermissionObjectTypes objectType, int? objectId = null)
        {
            // The check is delegated entirely to Permission.IsPermitted with this view's
            // UserPermissions, which may be null. A null objectId asks about the object type as a
            // whole.
            return Permission.IsPermitted(UserPermissions, objectType, objectId);
        }

        public CustomizedColumsConfigurationType ShowCustomizedColumns { get; set; }

        public List<DisplayField> CustomizedColumns { get; set; }

        /// <summary>
        /// Defines the settings used for configuring customized columns workspace in some of the containers with messages.
        /// </summary>
        public DisplayFieldConfiguration CustomizedColumnsDisplayFieldConfiguration { get; set; }

        public List<Integration> Integrations { get; set; }

        public List<Role> Roles { get; set; } 

        #endregion
    }
}
