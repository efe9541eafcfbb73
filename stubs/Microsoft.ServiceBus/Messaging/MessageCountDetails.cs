// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus messaging service cannot be reached from this machine: this plain
// stand-in keeps the namespaces in a folder on this machine (see ../ServiceBusStore.cs).
namespace Microsoft.ServiceBus.Messaging
{
    public class MessageCountDetails
    {
        public long ActiveMessageCount { get; set; }
        public long DeadLetterMessageCount { get; set; }
        public long ScheduledMessageCount { get; set; }
        public long TransferDeadLetterMessageCount { get; set; }
        public long TransferMessageCount { get; set; }
    }
}
