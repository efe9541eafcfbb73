// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus relay and messaging service cannot be reached from this machine: this plain
// stand-in lets the callers run and reports that the service is out of reach.
using System;
using Microsoft.ServiceBus.Messaging;

namespace Microsoft.ServiceBus
{
    public class NamespaceManager
    {
        private readonly Uri _endpoint;

        private NamespaceManager(Uri endpoint)
        {
            _endpoint = endpoint;
        }

        public static NamespaceManager CreateFromConnectionString(string connectionString)
        {
            return new NamespaceManager(ServiceBusConnectionString.GetEndpoint(connectionString));
        }

        /// <summary>
        /// Always fails: the namespace that holds the queue cannot be reached.
        /// </summary>
        public QueueDescription GetQueue(string path)
        {
            throw ServiceBusConnectionString.Unreachable(_endpoint);
        }
    }
}
