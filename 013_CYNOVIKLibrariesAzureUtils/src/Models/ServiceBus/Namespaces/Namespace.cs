/*
 * Flattened namespace model built by Namespace_ApiResult.ConvertToNamespace, combining the
 * result's own fields with the subscription and resource group supplied by the caller.
 */
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Namespaces
{
    public class Namespace
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Messaging/NotificationHub
        /// </summary>
        public string namespaceType { get; set; }
        /// <summary>
        /// ex: West US
        /// </summary>
        public string location { get; set; }

        public string status { get; set; }

        public bool enabled { get; set; }

        public bool critical { get; set; }

        public string resourceGroup { get; set; }
        public string subscriptionId { get; set; }
        public string subscriptionName { get; set; }
        /// <summary>
        /// ConvertToNamespace does not set this, so it stays null unless other code assigns it.
        /// </summary>
        public string tenantId { get; set; }
    }
}
