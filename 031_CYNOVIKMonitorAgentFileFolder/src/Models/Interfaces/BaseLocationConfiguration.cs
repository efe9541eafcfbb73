using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.Interfaces
{
    /// <summary>
    /// What every monitored location shares, local folder, SFTP, FTP or NFS: where it is, which
    /// files count (name regex and size band, FilterHelper) and how old a file may be before a
    /// warning or an error (d.hh:mm:ss text).
    /// </summary>
    public abstract class BaseLocationConfiguration
    {
        public int ApplicationId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Folder { get; set; }
        public bool IncludeChildFolders { get; set; }
        public List<ExcludeChildFolder> ExcludeChildFolders { get; set; }
        public string WarningTimeSpan { get; set; }
        public string ErrorTimeSpan { get; set; }
        public string Filter { get; set; }
        public bool Enabled { get; set; }
        public bool FilterSizeEnabled { get; set; }
        public long FilterSizeMin { get; set; }
        public long FilterSizeMax { get; set; }
    }
}
