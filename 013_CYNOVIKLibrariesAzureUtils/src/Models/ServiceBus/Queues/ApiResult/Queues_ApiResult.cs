/*
 * Wraps one page of queue results and converts it to Queue models tagged with the caller's
 * subscription and resource group; nextLink is stored but not followed here.
 */
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Queues.ApiResult
{
    class Queues_ApiResult
    {
        public List<Queue_ApiResult> value { get; set; }
        public string nextLink { get; set; }

        /// <summary>
        /// Gives an empty list when value is null; otherwise one item per entry in the same order,
        /// each produced by that entry's ConvertToQueue.
        /// </summary>
        public List<Queue> ConvertToList(string subscriptionId,
            string subscriptionName, string resourceGroup)
        {
            var r = new List<Queue>();
            if (this.value != null)
            {
                r = this.value.Select(v => v.ConvertToQueue(subscriptionId,
                    subscriptionName, resourceGroup)).ToList();
            }
            return r;
        }
    }
}
