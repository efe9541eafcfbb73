// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus relay and messaging service cannot be reached from this machine: this plain
// stand-in lets the callers run and reports that the service is out of reach.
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
