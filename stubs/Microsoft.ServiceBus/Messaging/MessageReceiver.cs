// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus messaging service cannot be reached from this machine: this plain
// stand-in keeps the namespaces in a folder on this machine (see ../ServiceBusStore.cs).
using System.Collections.Generic;

namespace Microsoft.ServiceBus.Messaging
{
    public class MessageReceiver
    {
        private readonly EntityReader _reader;

        internal MessageReceiver(ServiceBusStore store, string path, ReceiveMode mode)
        {
            Path = path;
            _reader = new EntityReader(store, path, mode);
        }

        public string Path { get; private set; }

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
