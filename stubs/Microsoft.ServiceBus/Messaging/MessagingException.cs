// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus messaging service cannot be reached from this machine: this plain
// stand-in keeps the namespaces in a folder on this machine (see ../ServiceBusStore.cs).
using System;

namespace Microsoft.ServiceBus.Messaging
{
    public class MessagingException : Exception
    {
        public MessagingException(string message, bool isTransient)
            : base(message)
        {
            IsTransient = isTransient;
        }

        /// <summary>
        /// True when trying again may succeed.
        /// </summary>
        public bool IsTransient { get; private set; }
    }
}
