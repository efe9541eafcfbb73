// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
// There is no relay here: the relay binding is a plain WebHttpBinding, so a relay endpoint listens
// on the local address it is configured with.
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
