// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// The Service Bus relay and messaging service cannot be reached from this machine: this plain
// stand-in lets the callers run and reports that the service is out of reach.
using System.ServiceModel;

namespace Microsoft.ServiceBus
{
    /// <summary>
    /// With no relay to register at, the endpoint listens like a WebHttpBinding on the address it
    /// is configured with, which is then a local http address; ContentTypeMapper is the
    /// WebHttpBinding one.
    /// </summary>
    public class WebHttpRelayBinding : WebHttpBinding
    {
    }
}
