/*
 * Maps one authorization policy result onto a ServiceBusPolicy. The name comes from the result,
 * the claim type, key name, keys and rights come from its properties, and the namespace comes from
 * the caller; ServiceBusPolicies_ApiResult calls this for every entry.
 */
namespace CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.ServiceBusPolicies.ApiResult
{
    public class ServiceBusPolicy_ApiResult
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
        /// Resource type
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// Resource Location
        /// </summary>
        public string location { get; set; }
        /// <summary>
        /// Policy properties
        /// </summary>
        public ServiceBusPolicyProperties_ApiResult properties { get; set; }

        /// <summary>
        /// Returns null when properties is null. Otherwise rights is assigned by reference, so the
        /// policy and this result share one list and a change made through either is seen by both.
        /// </summary>
        internal ServiceBusPolicy ConvertToServiceBusPolicy(string @namespace, string subscriptionId,
          string subscriptionName, string resourceGroup)
        {
            if (this.properties != null)
            {
                return new ServiceBusPolicy
                {
                    Name = this.name,
                    claimType = this.properties.claimType,
                    keyName = this.properties.keyName,
                    primaryKey = this.properties.primaryKey,
                    secondaryKey = this.properties.secondaryKey,
                    rights = this.properties.rights,
                    @namespace = @namespace
                };
            }

            return null;
        }
    }
}
