/*
 * Mirrors the settings file as plain properties: environment, debug flag, version, culture, agent
 * connection string and the list of watched CRM instances.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings
{
    /// <summary>
    /// The agent's JSON settings file.
    /// </summary>
    public class SettingsModel
    {
        public string Environment { get; set; }
        public bool Debug { get; set; }
        public string Version { get; set; }
        public string CultureInfo { get; set; }
        public string MonitorAgentConnectionString { get; set; }
        public List<DynamicsCRMObject> DynamicCRMOnlines { get; set; }
    }
}
