/*
 * Queue model holding the status, message counts, size limits and timestamps of one queue,
 * together with the subscription and resource group it belongs to. Newtonsoft.Json attributes map
 * some properties to camel-case JSON keys.
 */
using Newtonsoft.Json;
using System;

namespace CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Queues
{
    public class Queue
    {
        /// <summary>
        /// The attribute names the same key as the property, so the JSON name is unchanged.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string id { get; set; }

        public string name { get; set; }
        public TimeSpan defaultMessageTimeToLive { get; set; }
        public Int64 sizeInBytes { get; set; }
        public int messageCount { get; set; }
        public string status { get; set; }
        public int activeMessageCount { get; set; }
        public int deadLetterMessageCount { get; set; }
        public int scheduledMessageCount { get; set; }
        public int transferMessageCount { get; set; }
        public int transferDeadLetterMessageCount { get; set; }
        /// <summary>
        /// These are non-nullable, so a missing value reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime createdAt { get; set; }
        public DateTime updatedAt { get; set; }
        public DateTime accessedAt { get; set; }

        public string resourceGroup { get; set; }
        public string subscriptionId { get; set; }
        public string subscriptionName { get; set; }

        public string tenantId { get; set; }

        /// <summary>
        /// Measured in megabytes, while sizeInBytes counts bytes, so convert the units before
        /// comparing the two.
        /// </summary>
        [JsonProperty(PropertyName = "maxSizeInMegaBytes")]
        public Int64 MaxSizeInMegaBytes { get; set; }

        /// <summary>
        /// The JsonProperty attribute lets Newtonsoft.Json set this internal setter during
        /// deserialization, but code outside this assembly cannot assign it.
        /// </summary>
        [JsonProperty(PropertyName = "isAnonymousAccessible")]
        public bool IsAnonymousAccessible { get; internal set; }

        [JsonProperty(PropertyName = "supportOrdering")]
        public bool SupportOrdering { get; internal set; }
    }
}
