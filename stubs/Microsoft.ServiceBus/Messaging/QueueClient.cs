// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus messaging service cannot be reached from this machine: this plain
// stand-in keeps the namespaces in a folder on this machine (see ../ServiceBusStore.cs).
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.ServiceBus.Messaging
{
    public class QueueClient
    {
        private readonly EntityReader _reader;

        private QueueClient(ServiceBusStore store, string path, ReceiveMode mode)
        {
            Path = path;
            Mode = mode;
            _reader = new EntityReader(store, path, mode);
        }

        public string Path { get; private set; }

        public ReceiveMode Mode { get; private set; }

        public static QueueClient CreateFromConnectionString(string connectionString, string path)
        {
            return CreateFromConnectionString(connectionString, path, ReceiveMode.PeekLock);
        }

        public static QueueClient CreateFromConnectionString(string connectionString, string path, ReceiveMode mode)
        {
            return new QueueClient(new ServiceBusStore(connectionString), path, mode);
        }

        /// <summary>
        /// The path of a queue's dead-letter sub-queue, e.g. "orders/$DeadLetterQueue".
        /// </summary>
        public static string FormatDeadLetterPath(string queuePath)
        {
            return queuePath + "/" + ServiceBusStore.DeadLetterQueueName;
        }

        /// <summary>
        /// The next message from the peek cursor, or null when none is left.
        /// </summary>
        public BrokeredMessage Peek()
        {
            return _reader.PeekBatch(1).FirstOrDefault();
        }

        public IEnumerable<BrokeredMessage> PeekBatch(int messageCount)
        {
            return _reader.PeekBatch(messageCount);
        }

        public IEnumerable<BrokeredMessage> ReceiveBatch(int messageCount)
        {
            return _reader.ReceiveBatch(messageCount);
        }

        /// <summary>
        /// The store is a folder read per call, so no connection is held: nothing to release.
        /// </summary>
        public void Close()
        {
        }
    }
}
