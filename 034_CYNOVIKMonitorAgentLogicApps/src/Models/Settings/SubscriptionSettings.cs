/*
 * Describes one subscription to watch: its credentials, resource groups and log and monitor
 * options. Members marked JsonIgnore hold runtime state rather than configuration. The work items
 * create AzureConnectionManager on their first run and reuse it afterwards, and they fill
 * SubscriptionName from the subscription listing. The monitor work item stores each group's
 * fetched apps in LogicApps. The constructors leave the nested settings and lists non-null.
 */
using CYNOVIK.Libraries.Azure.Utils.Managers;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.LogicApps.Models.Settings
{
    public class ResourceGroupSettings
    {
        public ResourceGroupSettings()
        {
            this.LogicApps = new List<Libraries.Azure.Utils.Models.LogicApps.LogicApp>();
        }
        public string Name { get; set; }
        [JsonIgnore]
        public List<Libraries.Azure.Utils.Models.LogicApps.LogicApp> LogicApps { get; set; }
    }
    public class SubscriptionSettings
    {
        [JsonIgnore]
        public AzureConnectionManager AzureConnectionManager = null;
        [JsonIgnore]
        public string SubscriptionName = null;
        public SubscriptionSettings()
        {
            this.Log = new LogSettings();
            this.Monitor = new MonitorSettings();
            this.ResourceGroups = new List<ResourceGroupSettings>();
            
        }
        public string Name { get; set; }
        public string SubscriptionId { get; set; }
        public List<ResourceGroupSettings> ResourceGroups { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public LogSettings Log { get; set; }
        public MonitorSettings Monitor { get; set; }
    }
}
