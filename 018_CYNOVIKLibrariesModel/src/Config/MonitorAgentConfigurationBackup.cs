using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Stored copy of a monitor agent's configuration bytes, like SourceConfigurationBackup for sources.
    /// </summary>
    [Serializable]
    public class MonitorAgentConfigurationBackup : ConfigCreatedChangedItem
    {
        #region Public Properties

        public int? MonitorAgentConfigurationBackupId { get; set; }

        public byte[] Configuration { get; set; }

        /// <summary>
        /// Hash of Configuration, so backups can be compared without reading the bytes.
        /// </summary>
        public string Hash { get; set; }

        public long? Size { get; set; }

        public MonitorAgent MonitorAgent { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return MonitorAgentConfigurationBackupId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.MonitorAgentConfigurationBackup;
        }

        #endregion
    }
}
