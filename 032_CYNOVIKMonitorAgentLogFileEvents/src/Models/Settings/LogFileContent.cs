/*
 * Settings for one log file content check: the file or folder to read and the regular expressions
 * to test.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings
{
    public class LogFileContent
    {
        public int ApplicationId { get; set; }
        public string Name { get; set; }
        public string File { get; set; }
        /// <summary>
        /// Nullable, so the age limit may be left unset.
        /// </summary>
        public int? NotOlderThanNumberOfDays { get; set; }
        public string Folder { get; set; }
        public List<LogFileContentRegularExpression> RegularExpressions { get; set; }
    }
}
