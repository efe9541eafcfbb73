/*
 * A flat settings shape: environment, debug flag, version, culture name and the list of monitored
 * servers.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models
{
    public class SettingsModel
    {
        public string Environment { get; set; }
        public bool Debug { get; set; }
        public string Version { get; set; }
        public string CultureInfo { get; set; }
        public List<WindowsServerObject> WindowsServers { get; set; }
    }
}
