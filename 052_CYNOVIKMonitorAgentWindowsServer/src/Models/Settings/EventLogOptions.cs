/*
 * One event log to watch: which log, which entry levels to include, optional instance ids and
 * sources, a filter and a stored clear time.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class EventLogOptions
    {
        public bool LevelInformation { get; set; }

        public bool LevelWarning { get; set; }

        public bool LevelCritical { get; set; }

        public bool LevelError { get; set; }

        public string LogName { get; set; }

        public bool ShowFirstLogText { get; set; }
        
        /// <summary>
        /// Each entry wraps one numeric event instance id.
        /// </summary>
        public List<InstanceId> InstanceIds { get; set; }
        
        public string Filter { get; set; }

        public string Name { get; set; }

        public string ClearDateTime { get; set; }

        public List<SourceOptions> Sources { get; set; }
    }
}
