// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus relay and messaging service cannot be reached from this machine: this plain
// stand-in lets the callers run and reports that the service is out of reach.
using System;

namespace Microsoft.ServiceBus.Messaging
{
    public class MessagingFactory
    {
        private readonly Uri _endpoint;

        private MessagingFactory(Uri endpoint)
        {
            _endpoint = endpoint;
        }

        public static MessagingFactory CreateFromConnectionString(string connectionString)
        {
            return new MessagingFactory(ServiceBusConnectionString.GetEndpoint(connectionString));
        }

        public MessageReceiver CreateMessageReceiver(string entityPath)
        {
            return new MessageReceiver(_endpoint, entityPath);
        }
    }
}
