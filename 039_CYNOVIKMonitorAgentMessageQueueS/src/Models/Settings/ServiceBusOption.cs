using System.Collections.Generic;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;

namespace CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Models.Settings
{
    /// <summary>
    /// One Azure subscription's Service Bus namespaces, found in the named resource groups with
    /// the app registration (TenantId, ClientId, ClientSecret), and their default thresholds.
    /// </summary>
    public class ServiceBusOption : QuotaTimeLimit
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public bool Enabled { get; set; }

        public string TenantId { get; set; }

        public string SubscriptionId { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public List<ResourceGroupSettings> ResourceGroups { get; set; }

        public List<ExcludeName> ExcludedQueues { get; set; }

        public List<SpecificServiceBusQueues> SpecificQueues { get; set; }

        public List<ExcludeFilter> ExcludeFilters { get; set; }
    }
}
