// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The namespace is a folder on this machine (see ServiceBusStore.cs).
using System.Collections.Generic;
using System.Linq;
using Microsoft.ServiceBus.Messaging;

namespace Microsoft.ServiceBus
{
    public class NamespaceManager
    {
        private readonly ServiceBusStore _store;

        private NamespaceManager(ServiceBusStore store)
        {
            _store = store;
        }

        public static NamespaceManager CreateFromConnectionString(string connectionString)
        {
            return new NamespaceManager(new ServiceBusStore(connectionString));
        }

        /// <summary>
        /// The queue's settings with its counters; throws MessagingException when there is no such queue.
        /// </summary>
        public QueueDescription GetQueue(string path)
        {
            return _store.ReadQueue(path);
        }

        public IEnumerable<QueueDescription> GetQueues()
        {
            return _store.QueuePaths().Select(_store.ReadQueue).ToList();
        }
    }
}
