// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus relay and messaging service cannot be reached from this machine: this plain
// stand-in lets the callers run and reports that the service is out of reach.
using System;
using System.Collections.Generic;

namespace Microsoft.ServiceBus.Messaging
{
    public class MessageReceiver
    {
        private readonly Uri _endpoint;

        internal MessageReceiver(Uri endpoint, string path)
        {
            _endpoint = endpoint;
            Path = path;
        }

        public string Path { get; private set; }

        public IEnumerable<BrokeredMessage> PeekBatch(int messageCount)
        {
            throw ServiceBusConnectionString.Unreachable(_endpoint);
        }

        public IEnumerable<BrokeredMessage> ReceiveBatch(int messageCount)
        {
            throw ServiceBusConnectionString.Unreachable(_endpoint);
        }
    }
}
