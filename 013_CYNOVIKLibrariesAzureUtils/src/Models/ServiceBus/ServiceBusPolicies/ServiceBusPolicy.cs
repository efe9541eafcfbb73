using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.ServiceBusPolicies
{
    /// <summary>
    /// A shared access policy of a namespace. The keys are only filled once
    /// ServiceBusManager.GetServiceBusPolicyKeyList has read them.
    /// </summary>
    public class ServiceBusPolicy
    {
        public string Name { get; set; }
        public string claimType { get; set; }
        public string keyName { get; set; }
        public string primaryKey { get; set; }
        public string secondaryKey { get; set; }
        public List<string> rights { get; set; }
        public string @namespace { get; set; }

        public string ConnectionStringFromPrimaryKey
        {
            get { return string.Format("Endpoint=sb://{0}.servicebus.windows.net/;SharedAccessKeyName={1};SharedAccessKey={2}", @namespace, keyName, primaryKey); }
        }
    }
}
