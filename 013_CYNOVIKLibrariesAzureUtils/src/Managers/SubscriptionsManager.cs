using CYNOVIK.Libraries.Azure.Utils.Constants;
using CYNOVIK.Libraries.Azure.Utils.Models.Subscriptions;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    /// <summary>
    /// Reads what the connection's service principal can see at subscription level.
    /// </summary>
    public class SubscriptionsManager : _BaseManager
    {
        public SubscriptionsManager(ref AzureConnectionManager azureConnectionManager) : base(ref azureConnectionManager, null, null, null) { }

        /// <summary>
        /// Never null; an empty list means the principal sees no subscription.
        /// </summary>
        public List<Subscription> GetSubscriptions()
        {
            string url = string.Format("{0}subscriptions?api-version={1}", _azureConnectionManager.ManagementEndpoint, AzureConstants.SubscriptionsApiVersion);

            return Get<Subscriptions>(url).value ?? new List<Subscription>();
        }
    }
}
