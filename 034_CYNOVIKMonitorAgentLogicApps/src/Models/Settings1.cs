/*
 * Holds a list of subscription settings that starts empty, so callers can add entries without
 * first creating it.
 */
namespace CYNOVIK.MonitorAgent.LogicApps.Models
{
    using CYNOVIK.MonitorAgent.LogicApps.Models.Settings;
    using System.Collections.Generic;

    public class Settings1
    {
        private List<SubscriptionSettings> _subscriptions;

        public Settings1()
        {
            Subscriptions = new List<SubscriptionSettings>();
        }
        public List<SubscriptionSettings> Subscriptions 
        {
            get { return _subscriptions; }
            // Assigning null here replaces the initial empty list.
            set { _subscriptions = value; }
        }
    }
}
