/*
 * Root settings object holding environment, debug, version and culture values, plus the lists of
 * applications, categories, folders and FTP, SSH and NFS locations.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.Settings
{
    public class SettingsModel
    {
        public string Environment { get; set; }
        public bool Debug { get; set; }
        public string Version { get; set; }
        public string CultureInfo { get; set; }
        public List<Application> Applications { get; set; }
        public List<Category> Categories { get; set; }
        public List<FolderConfiguration> Folders { get; set; }
        /// <summary>
        /// CategoriesHelper reads the Count of each location list and calls AddRange on Categories,
        /// so these must not be null there.
        /// </summary>
        public List<FtpLocationConfiguration> FTPLocations { get; set; }
        public List<SshLocationConfiguration> SSHLocations { get; set; }
        public List<NfsLocationConfiguration> NFSLocations { get; set; }
    }
}
