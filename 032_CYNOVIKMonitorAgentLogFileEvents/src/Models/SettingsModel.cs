/*
 * Top-level container joining environment, debug flag, version and culture with an Application
 * list from the shared contracts and a LogFileEvent list.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Models
{
    public class SettingsModel
    {
        public string Environment { get; set; }
        public bool Debug { get; set; }
        public string Version { get; set; }
        public string CultureInfo { get; set; }
        /// <summary>
        /// Both lists stay null until assigned.
        /// </summary>
        public List<Application> Applications { get; set; }
        public List<LogFileEvent> LogFileEvents { get; set; }
    }
}
