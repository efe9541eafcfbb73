using System.Collections.Generic;
using CYNOVIK.Libraries.Model;
using CYNOVIK.MonitorAgent.WMQ.Models.Settings;

namespace CYNOVIK.MonitorAgent.WMQ.Models
{
    /// <summary>
    /// Plain settings carrier; both values are stored as strings.
    /// </summary>
    public class SettingsModel
    {
        public string Environment { get; set; }
        public string Settings { get; set; }

        // The keys of RemoteConfigJsonHelper's form, which binds values by property name.
        public bool Debug { get; set; }
        public string CultureInfo { get; set; }
        public List<QueueManager> QueueManagers { get; set; }
    }
}
