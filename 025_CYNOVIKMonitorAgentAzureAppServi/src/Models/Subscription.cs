/*
 * Describes one monitored subscription and resource group. The serialized members hold the
 * identifiers, credentials and web job settings entered in the form. The JsonIgnore members hold
 * runtime state that is never written to or read from JSON.
 */
using CYNOVIK.Libraries.Azure.Utils.Managers;
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces;
using CYNOVIK.MonitorAgent.AzureAppServices.Models.Settings;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Models
{
    public class Subscription
    {
        /// <summary>
        /// Excluded from JSON, so this is never restored from configuration and must be assigned at
        /// runtime before use.
        /// </summary>
        [JsonIgnore]
        public AzureConnectionManager AzureConnectionManager;

        /// <summary>
        /// Internal use when evaulating the checks
        /// </summary>
        [JsonIgnore]
        public string SubscriptionName;

        /// <summary>
        /// Starts InternalWebJobs empty so jobs can be appended directly. The two settings objects
        /// stay null until they are deserialized or assigned.
        /// </summary>
        public Subscription()
        {
            InternalWebJobs = new List<IWebJob>();
        }

        public string SubscriptionId { get; set; }

        public string ResourceGroup { get; set; }

        public string TenantId { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public WebJobTriggeredSettings WebJobsTriggered { get; set; }

        public WebJobsContinuouSettings WebJobsContinuous { get; set; }

        [JsonIgnore]
        public List<IWebJob> InternalWebJobs { get; set; }
    }
}
