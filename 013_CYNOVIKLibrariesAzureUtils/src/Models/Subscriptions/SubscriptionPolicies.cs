/*
 * Two string fields describing a subscription's policies, its location placement id and quota id,
 * with no logic.
 */
namespace CYNOVIK.Libraries.Azure.Utils.Models.Subscriptions
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/azure/dn790540.aspx
    /// </summary>
    public class SubscriptionPolicies
    {
        public string locationPlacementId { get; set; }
        public string quotaId { get; set; }
    }
}
