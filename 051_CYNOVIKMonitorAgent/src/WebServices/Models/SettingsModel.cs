using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    /// <summary>
    /// The configuration as the API exchanges it (the environment and the settings file's text)
    /// and as the version upgrade reads it (its version and web services).
    /// </summary>
    public class SettingsModel
    {
        public string Environment { get; set; }
        public string Settings { get; set; }
        public string Version { get; set; }
        public List<WebService> WebServices { get; set; }
    }
}
