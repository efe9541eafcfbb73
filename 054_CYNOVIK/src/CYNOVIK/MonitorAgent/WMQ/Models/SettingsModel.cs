using CYNOVIK.Libraries.Model;

namespace CYNOVIK.MonitorAgent.WMQ.Models
{
    /// <summary>
    /// Plain settings carrier; both values are stored as strings.
    /// </summary>
    public class SettingsModel
    {
        public string Environment { get; set; }
        public string Settings { get; set; }
    }
}
