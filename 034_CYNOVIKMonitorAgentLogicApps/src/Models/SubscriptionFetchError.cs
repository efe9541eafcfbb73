/*
 * Records one failed fetch, as built by the monitor work item. SourceManager turns each record
 * into an application whose name ends in Unknown, plus an Error resource that carries LogText. The
 * parameterless constructor leaves every property null.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.LogicApps.Models
{
    public class SubscriptionFetchError
    {
        public SubscriptionFetchError()
        {

        }
        public SubscriptionFetchError(string tenantId, string subscriptionId, string subscriptionName, List<string> resourceGroups, string logText)
        {
            this.TenantId = tenantId;
            this.SubscriptionId = subscriptionId;
            this.SubscriptionName = subscriptionName;
            this.ResourceGroups = resourceGroups;
            this.LogText = logText;
        }
        public string TenantId { get; set; }
        public string SubscriptionName { get; set; }
        public string SubscriptionId { get; set; }
        /// <summary>
        /// The monitor work item fills this with every configured group name of the subscription,
        /// not only the one that failed.
        /// </summary>
        public List<string> ResourceGroups { get; set; }
        public string LogText { get; set; }


    }
}
