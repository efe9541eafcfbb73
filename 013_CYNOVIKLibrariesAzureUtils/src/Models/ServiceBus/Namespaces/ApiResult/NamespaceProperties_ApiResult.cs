/*
 * Holds the properties block of one namespace result. Namespace_ApiResult.ConvertToNamespace
 * copies only namespaceType, status, enabled and critical from it, so the other fields stay here.
 */
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Namespaces.ApiResult
{
    public class NamespaceProperties_ApiResult
    {
        public string provisioningState { get; set; }
        /// <summary>
        /// example: Active
        /// </summary>
        public string status { get; set; }

        /// <summary>
        /// Kept as a raw string; nothing in these models parses it into a date.
        /// </summary>
        public string createdAt { get; set; }

        public string serviceBusEndpoint { get; set; }

        public bool enabled { get; set; }

        public bool critical { get; set; }

        public string updatedAt { get; set; }

        public bool createACSNamespace { get; set; }

        public bool eventHubEnabled { get; set; }

        public string namespaceType { get; set; }

    }
}
