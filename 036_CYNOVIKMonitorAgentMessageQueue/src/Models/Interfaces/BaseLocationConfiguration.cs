/*
 * Gathers settings shared by derived location kinds: application, name, folder with child-folder
 * rules, filter and warning and error thresholds.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.MessageQueue.Models.Interfaces
{
    public abstract class BaseLocationConfiguration
    {
        public int ApplicationId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Folder { get; set; }
        public bool IncludeChildFolders { get; set; }
        /// <summary>
        /// Thresholds are text here, unlike the TimeSpan properties of the same names on
        /// ResourcePath.
        /// </summary>
        public string WarningTimeSpan { get; set; }
        public string ErrorTimeSpan { get; set; }
        public string Filter { get; set; }
        public List<ExcludeChildFolder> ExcludeChildFolders { get; set; }
    }
}
