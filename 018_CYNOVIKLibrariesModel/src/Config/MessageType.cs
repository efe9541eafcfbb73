using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A kind of logged message in the repository.
    /// </summary>
    [Serializable]
    public class MessageType : RepositoryItem
    {
        #region Public Properties

        public int? MessageTypeId { get; set; }

        /// <summary>
        /// How long events, bodies and contexts of this message type are kept; unset means the system default.
        /// </summary>
        public int? DaysToKeepEvents { get; set; }

        public int? DaysToKeepBodies { get; set; }

        public int? DaysToKeepContext { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.MessageType;
        }

        #endregion
    }
}
