/*
 * Extends the base service settings with the per-subscription settings, whose list starts empty
 * rather than null so the work items can enumerate it.
 */
using VALRITO.Libraries.Service.Models;
using CYNOVIK.MonitorAgent.LogicApps.Models.Settings;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.LogicApps.Models
{
    public class ExtendedServiceSettings : ServiceSettings
    {
        public ExtendedServiceSettings()
        {
            Subscriptions = new List<SubscriptionSettings>();
        }
        
        public List<SubscriptionSettings> Subscriptions { get; set; }
    }
}
