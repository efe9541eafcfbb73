// Stands in for the Azure Service Bus client (Microsoft.ServiceBus), which no registry serves.
using System;

namespace Microsoft.ServiceBus
{
    /// <summary>
    /// Reads the Endpoint of a Service Bus connection string such as
    /// "Endpoint=sb://name.servicebus.windows.net/;SharedAccessKeyName=...;SharedAccessKey=...".
    /// </summary>
    internal static class ServiceBusConnectionString
    {
        internal static Uri GetEndpoint(string connectionString)
        {
            foreach (var setting in (connectionString ?? string.Empty).Split(';'))
            {
                var pair = setting.Trim().Split(new[] { '=' }, 2);
                Uri endpoint;
                if (pair.Length == 2 && string.Equals(pair[0].Trim(), "Endpoint", StringComparison.OrdinalIgnoreCase)
                    && Uri.TryCreate(pair[1].Trim(), UriKind.Absolute, out endpoint))
                {
                    return endpoint;
                }
            }

            throw new ArgumentException("The connection string has no valid Endpoint.", "connectionString");
        }
    }
}
