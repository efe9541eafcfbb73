// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus messaging service cannot be reached from this machine: this plain
// stand-in keeps the namespaces in a folder on this machine (see ../ServiceBusStore.cs).
namespace Microsoft.ServiceBus.Messaging
{
    public enum EntityAvailabilityStatus
    {
        Unknown,
        Available
    }
}
