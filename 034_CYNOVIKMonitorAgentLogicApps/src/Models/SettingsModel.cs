/*
 * Holds environment, debug, version, culture name and subscriptions; ViewModelDetails reads
 * CultureInfo from it when formatting dates.
 */
using CYNOVIK.MonitorAgent.LogicApps.Models.Settings;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.LogicApps.Models
{
    public class SettingsModel
    {
        public string Environment { get; set; }
        public bool Debug { get; set; }
        public string Version { get; set; }
        public string CultureInfo { get; set; }
        public List<SubscriptionSettings> Subscriptions { get; set; }

    }
}
