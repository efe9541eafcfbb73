/*
 * Wraps one page of authorization policy results and converts each one into a ServiceBusPolicy
 * tagged with the given namespace; nextLink is kept but not followed.
 */
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.ServiceBusPolicies.ApiResult
{
    class ServiceBusPolicies_ApiResult
    {
        public List<ServiceBusPolicy_ApiResult> value { get; set; }
        public string nextLink { get; set; }

        /// <summary>
        /// Gives an empty list when value is null; otherwise one item per entry in the same order,
        /// with null where an entry had no properties.
        /// </summary>
        public List<ServiceBusPolicy> ConvertToList(string @namespace, string subscriptionId,
          string subscriptionName, string resourceGroup)
        {
            var r = new List<ServiceBusPolicy>();
            if (this.value != null)
            {
                r = this.value.Select(v => v.ConvertToServiceBusPolicy(@namespace, subscriptionId,
                    subscriptionName, resourceGroup)).ToList();
            }
            return r;
        }
    }
}
