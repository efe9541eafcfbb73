/*
 * Stores a backup of a source's configuration as raw bytes with a hash string. Data services key
 * it by SourceConfigurationBackupId. Its overrides report that id and the
 * SourceConfigurationBackup item type to the ConfigCreatedChangedItem base.
 */
using System;
using System.Data.Services.Common;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;


namespace CYNOVIK.Libraries.Model.Config {
    [Serializable]
    [DataServiceKey("SourceConfigurationBackupId")]
    public class SourceConfigurationBackup : ConfigCreatedChangedItem {
        public Int32? SourceConfigurationBackupId { get; set; }
        public Byte[] Configuration { get; set; }
        public String Hash { get; set; }
        public Source Source { get; set; }

        public override Int32? GetItemId() {
            return SourceConfigurationBackupId;
        }

        public override ConfigItemTypes GetConfigItemType() {
            return ConfigItemTypes.SourceConfigurationBackup;
        }
    }
}
