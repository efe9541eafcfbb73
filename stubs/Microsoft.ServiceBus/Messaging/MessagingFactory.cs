// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus messaging service cannot be reached from this machine: this plain
// stand-in keeps the namespaces in a folder on this machine (see ../ServiceBusStore.cs).
namespace Microsoft.ServiceBus.Messaging
{
    public class MessagingFactory
    {
        private readonly ServiceBusStore _store;

        private MessagingFactory(ServiceBusStore store)
        {
            _store = store;
        }

        public static MessagingFactory CreateFromConnectionString(string connectionString)
        {
            return new MessagingFactory(new ServiceBusStore(connectionString));
        }

        /// <summary>
        /// A receiver in PeekLock mode, the default.
        /// </summary>
        public MessageReceiver CreateMessageReceiver(string entityPath)
        {
            return new MessageReceiver(_store, entityPath, ReceiveMode.PeekLock);
        }

        /// <summary>
        /// The store is a folder read per call, so no connection is held: nothing to release.
        /// </summary>
        public void Close()
        {
        }
    }
}
