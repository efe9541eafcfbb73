using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Queues.ApiResult
{
    public class Queue_ApiResult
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
        /// Resource type. ex: Microsoft.ServiceBus/Namespaces/Queues
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// Queue properties; the message counts sit in its countDetails object.
        /// </summary>
        public JObject properties { get; set; }

        /// <summary>
        /// The properties and their countDetails are both read into the flat Queue, which is then
        /// tagged with the resource id, name, subscription and resource group.
        /// </summary>
        internal Queue ConvertToQueue(string subscriptionId, string subscriptionName, string resourceGroup)
        {
            Queue queue = this.properties != null ? this.properties.ToObject<Queue>() : new Queue();

            JToken countDetails = this.properties?["countDetails"];
            if (countDetails != null)
            {
                JsonConvert.PopulateObject(countDetails.ToString(), queue);
            }

            queue.id = this.id;
            queue.name = this.name;
            queue.resourceGroup = resourceGroup;
            queue.subscriptionId = subscriptionId;
            queue.subscriptionName = subscriptionName;
            return queue;
        }
    }
}
