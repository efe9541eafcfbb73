/*
 * Describes environment, debug flag, version, culture name and subscriptions; Subscriptions has no
 * default here, so it may be null.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Models
{
    public class SettingsModel
    {
        public string Environment { get; set; }
        public bool Debug { get; set; }
        public string Version { get; set; }
        public string CultureInfo { get; set; }
        
        public List<Subscription> Subscriptions { get; set; }
    }
}
