/*
 * Plain property model of the agent's settings, whose property names match the keys used in the
 * remote configuration schema.
 */
using CYNOVIK.MonitorAgent.Mule.Models.Settings;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.Mule.Models
{
    public class SettingsModel
    {
        private string _Environment;
        private bool _Debug;
        private string _Version;
        private string _CultureInfo;
        /// <summary>
        /// This holds MuleConfig items, not the MuleObject items that ExtendedServiceSettings
        /// holds, and it stays null until it is set.
        /// </summary>
        private List<MuleConfig> _Mules;

        public string Environment { get => _Environment; set => _Environment = value; }
        public bool Debug { get => _Debug; set => _Debug = value; }
        public string Version { get => _Version; set => _Version = value; }
        public string CultureInfo { get => _CultureInfo; set => _CultureInfo = value; }
        public List<MuleConfig> Mules { get => _Mules; set => _Mules = value; }
    }
}
