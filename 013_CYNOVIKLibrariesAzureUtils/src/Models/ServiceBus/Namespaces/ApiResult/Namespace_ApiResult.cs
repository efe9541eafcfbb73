/*
 * Maps one namespace result onto the flattened Namespace model. It adds the subscription and
 * resource group that the caller passes in, and Namespaces_ApiResult calls it once for each entry
 * in its list.
 */
namespace CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Namespaces.ApiResult
{
    public class Namespace_ApiResult
    {
        /// <summary>
        /// Resource Id
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// Resource Name
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Resource type. ex: Microsoft.ServiceBus/namespaces
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// Resource Location
        /// </summary>
        public string location { get; set; }
        /// <summary>
        /// Namespace Properties
        /// </summary>
        public NamespaceProperties_ApiResult properties { get; set; }

        /// <summary>
        /// Returns null when properties is null, so the list built by Namespaces_ApiResult can
        /// contain null items. Otherwise id, name and location come from this result, the four
        /// status fields come from properties, and the subscription and resource group come from
        /// the arguments; tenantId is left unset.
        /// </summary>
        internal Namespace ConvertToNamespace(string subscriptionId, string subscriptionName, string resourceGroup)
        {

            if (this.properties != null)
            {
                return new Namespace
                {
                    id = this.id,
                    location = this.location,
                    resourceGroup = resourceGroup,
                    subscriptionId = subscriptionId,
                    subscriptionName = subscriptionName,
                    name = this.name,
                    namespaceType = this.properties.namespaceType,
                    status = this.properties.status,
                    enabled = this.properties.enabled,
                    critical = this.properties.critical

                };
            }

            return null;
        }
    }
}
