namespace CYNOVIK.Libraries.Azure.Utils.Models.Subscriptions
{
    /// <summary>
    /// One subscription the service principal can see; displayName is the name shown in the
    /// portal.
    /// </summary>
    public class Subscription
    {
        public string id { get; set; }
        public string subscriptionId { get; set; }
        public string displayName { get; set; }
        /// <summary>
        /// Enabled, Warned, PastDue, Disabled or Deleted
        /// </summary>
        public string state { get; set; }
        public SubscriptionPolicies subscriptionPolicies { get; set; }
    }
}
