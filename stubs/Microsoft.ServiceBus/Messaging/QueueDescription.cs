// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus messaging service cannot be reached from this machine: this plain
// stand-in keeps the namespaces in a folder on this machine (see ../ServiceBusStore.cs).
using System;

namespace Microsoft.ServiceBus.Messaging
{
    /// <summary>
    /// A queue's settings and counters as the namespace reports them.
    /// </summary>
    public class QueueDescription
    {
        public string Path { get; set; }
        public MessageCountDetails MessageCountDetails { get; set; }
        public long MessageCount { get; set; }
        public long SizeInBytes { get; set; }
        public long MaxSizeInMegabytes { get; set; }
        public int MaxDeliveryCount { get; set; }
        public DateTime AccessedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public EntityAvailabilityStatus AvailabilityStatus { get; set; }
        public EntityStatus Status { get; set; }
        public TimeSpan DefaultMessageTimeToLive { get; set; }
        public TimeSpan DuplicateDetectionHistoryTimeWindow { get; set; }
        public TimeSpan LockDuration { get; set; }
        public bool EnableBatchedOperations { get; set; }
        public bool EnableDeadLetteringOnMessageExpiration { get; set; }
        public bool EnableExpress { get; set; }
        public bool EnablePartitioning { get; set; }
        public bool IsAnonymousAccessible { get; set; }
        public bool IsReadOnly { get; set; }
        public bool RequiresDuplicateDetection { get; set; }
        public bool RequiresSession { get; set; }
        public bool SupportOrdering { get; set; }
        public string ForwardTo { get; set; }
        public string ForwardDeadLetteredMessagesTo { get; set; }
        public string UserMetadata { get; set; }
    }
}
