/*
 * Wraps one page of namespace results and turns it into Namespace models, stamping each with the
 * caller's subscription and resource group; nextLink is stored here but not followed.
 */
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Namespaces.ApiResult
{
    class Namespaces_ApiResult
    {
        public List<Namespace_ApiResult> value { get; set; }
        public string nextLink { get; set; }

        /// <summary>
        /// Gives an empty list when value is null; otherwise one item per result in the same order,
        /// with null where that result had no properties.
        /// </summary>
        public List<Namespace> ConvertToList(string subscriptionId,
            string subscriptionName, string resourceGroup)
        {
            var r = new List<Namespace>();
            if (this.value != null)
            {
                r = this.value.Select(v => v.ConvertToNamespace(subscriptionId, subscriptionName, resourceGroup)).ToList();
            }
            return r;
        }
    }
}
