using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings
{
    /// <summary>
    /// The agent's JSON settings file: the brokers to watch and the agent's own settings.
    /// </summary>
    public class SettingsModel
    {
        public string Environment { get; set; }
        public bool Debug { get; set; }
        public string CultureInfo { get; set; }
        public string Version { get; set; }
        public List<QueueManager> Brokers { get; set; }
    }
}
