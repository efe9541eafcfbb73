using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Settings
{
    /// <summary>
    /// The agent's JSON settings file: the appliances it polls and how long notifications are kept.
    /// </summary>
    public class SettingsModel
    {
        public string Environment { get; set; }
        public bool Debug { get; set; }
        public string Version { get; set; }
        public string CultureInfo { get; set; }
        public bool SkipObjectStatus { get; set; }
        public int DaysToKeepNotifications { get; set; }
        public string MonitorAgentConnectionString { get; set; }
        public List<DataPowerSnmp> DataPowerSnmps { get; set; }
    }
}
