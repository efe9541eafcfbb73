// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus relay and messaging service cannot be reached from this machine: this plain
// stand-in lets the callers run and reports that the service is out of reach.
using System;
using System.Collections.Generic;

namespace Microsoft.ServiceBus.Messaging
{
    public class QueueClient
    {
        private readonly Uri _endpoint;

        private QueueClient(Uri endpoint, string path, ReceiveMode mode)
        {
            _endpoint = endpoint;
            Path = path;
            Mode = mode;
        }

        public string Path { get; private set; }

        public ReceiveMode Mode { get; private set; }

        public static QueueClient CreateFromConnectionString(string connectionString, string path)
        {
            return CreateFromConnectionString(connectionString, path, ReceiveMode.PeekLock);
        }

        public static QueueClient CreateFromConnectionString(string connectionString, string path, ReceiveMode mode)
        {
            return new QueueClient(ServiceBusConnectionString.GetEndpoint(connectionString), path, mode);
        }

        /// <summary>
        /// The path of a queue's dead-letter sub-queue, e.g. "orders/$DeadLetterQueue".
        /// </summary>
        public static string FormatDeadLetterPath(string queuePath)
        {
            return queuePath + "/$DeadLetterQueue";
        }

        public BrokeredMessage Peek()
        {
            throw ServiceBusConnectionString.Unreachable(_endpoint);
        }

        public IEnumerable<BrokeredMessage> PeekBatch(int messageCount)
        {
            throw ServiceBusConnectionString.Unreachable(_endpoint);
        }
    }
}
