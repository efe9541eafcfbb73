// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus relay and messaging service cannot be reached from this machine: this plain
// stand-in lets the callers run and reports that the service is out of reach.
namespace Microsoft.ServiceBus.Messaging
{
    public enum ReceiveMode
    {
        PeekLock,
        ReceiveAndDelete
    }
}
