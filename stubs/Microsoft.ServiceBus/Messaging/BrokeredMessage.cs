// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus relay and messaging service cannot be reached from this machine: this plain
// stand-in lets the callers run and reports that the service is out of reach.
using System;

namespace Microsoft.ServiceBus.Messaging
{
    /// <summary>
    /// A message read from a queue. None can be read here, and settling one needs the broker.
    /// </summary>
    public class BrokeredMessage
    {
        public string MessageId { get; set; }
        public string Label { get; set; }
        public string ContentType { get; set; }
        public long Size { get; set; }
        public DateTime EnqueuedTimeUtc { get; set; }
        public TimeSpan TimeToLive { get; set; }

        public T GetBody<T>()
        {
            throw new MessagingException("The message body is held by the Service Bus, which cannot be reached from this machine.", false);
        }

        public void Complete()
        {
            throw new MessagingException("The message cannot be completed: the Service Bus cannot be reached from this machine.", false);
        }
    }
}
