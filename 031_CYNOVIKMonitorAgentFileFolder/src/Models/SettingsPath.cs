/*
 * Holds the raw settings for one monitored folder, which are copied into a ResourcePath before
 * each scan.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class SettingsPath    
    {
        public int ApplicationId { get; set; }
        public int CategoryId { get; set; }
        public string Name { get; set; }
        public string Folder { get; set; }
        /// <summary>
        /// Stored as text and parsed with TimeSpan.Parse at scan time, so "02:00:00" means two
        /// hours.
        /// </summary>
        public string WarningTimeSpan { get; set; }
        public string ErrorTimeSpan { get; set; }
        public bool ReturnAllFileNames { get; set; }
        public bool IncludeChildFolders { get; set; }
        /// <summary>
        /// Each Name is compared, ignoring case, with full subfolder paths.
        /// </summary>
        public List<ExcludeChildFolder> ExcludeChildFolders { get; set; }
        public TimeEvaluationType TimeEvaluationType { get; set; }
        public string Filter { get; set; }
        public string Description { get; set; }
    }
}
