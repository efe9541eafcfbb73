// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus messaging service cannot be reached from this machine: this plain
// stand-in keeps the namespaces in a folder on this machine (see ../ServiceBusStore.cs).
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.ServiceBus.Messaging
{
    /// <summary>
    /// What QueueClient and MessageReceiver share: the entity's messages, read from a cursor that each
    /// peek or receive moves on.
    /// </summary>
    internal class EntityReader
    {
        private readonly ServiceBusStore _store;
        private readonly string _path;
        private readonly ReceiveMode _mode;
        private int _peekPosition;
        private int _lockedCount;

        internal EntityReader(ServiceBusStore store, string path, ReceiveMode mode)
        {
            _store = store;
            _path = path;
            _mode = mode;
        }

        internal IEnumerable<BrokeredMessage> PeekBatch(int messageCount)
        {
            var messages = _store.ReadMessages(_path).Skip(_peekPosition).Take(messageCount).ToList();
            _peekPosition += messages.Count;
            return messages;
        }

        /// <summary>
        /// ReceiveAndDelete takes the messages off the queue; PeekLock hands them out locked (skipped
        /// by later receives of this client) until Complete removes them.
        /// </summary>
        internal IEnumerable<BrokeredMessage> ReceiveBatch(int messageCount)
        {
            if (_mode == ReceiveMode.ReceiveAndDelete)
            {
                var taken = _store.ReadMessages(_path).Take(messageCount).ToList();
                taken.ForEach(m => File.Delete(m.File));
                return taken;
            }

            var locked = _store.ReadMessages(_path).Skip(_lockedCount).Take(messageCount).ToList();
            _lockedCount += locked.Count;
            locked.ForEach(m => m.IsLocked = true);
            return locked;
        }
    }
}
