/*
 * Root of the agent's settings: environment, debug flag, version and culture name, with lists of
 * applications, log file event checks and log file content checks.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings
{
    public class SettingsModel
    {
        public string Environment { get; set; }
        public bool Debug { get; set; }
        public string Version { get; set; }
        public string CultureInfo { get; set; }
        public List<Application> Applications { get; set; }
        public List<LogFileEvent> LogFileEvents { get; set; }
        public List<LogFileContent> LogFileContents { get; set; }
    }
}
