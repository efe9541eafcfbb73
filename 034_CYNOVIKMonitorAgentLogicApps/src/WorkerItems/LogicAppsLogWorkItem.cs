/*
 * On each Run, syncs events for every subscription whose Log settings are enabled. A subscription
 * with a blank LogAPI is skipped with a warning. Otherwise the item creates the Azure connection
 * once and reuses it on later runs. It then sets the display name from the subscriptions visible
 * to the credentials and passes the subscription to LogHelper.SyncEvents. Failures are caught per
 * subscription and logged as fatal, so one bad subscription does not stop the rest.
 */
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.MonitorAgent.LogicApps.Helpers;
using CYNOVIK.MonitorAgent.LogicApps.Models;
using CYNOVIK.MonitorAgent.LogicApps.Models.Settings;
using System;
using System.Linq;

namespace CYNOVIK.MonitorAgent.LogicApps.WorkerItems
{
    public class LogicAppsLogWorkItem : WorkItem
    {
        private ExtendedServiceSettings _settingsExtended;
        private IServiceSettings _settings;
        /// <summary>
        /// Keeps both a typed and an interface reference, because LogHelper takes the interface by
        /// ref.
        /// </summary>
        public LogicAppsLogWorkItem(double interval, string currentUser, ref IServiceSettings settings):base(interval,currentUser,ref settings, "LogicAppsLogWorkItem")
        {
            _settingsExtended = (ExtendedServiceSettings)settings;
            _settings = settings;
        }
        protected override void Run()
        {
            
            foreach (var subscription in _settingsExtended.Subscriptions.Where(s=>s.Log.Enabled))
            {
                try
                {
                    //Check if LogApi is missing
                    if (string.IsNullOrWhiteSpace(subscription.Log.LogAPI))
                    {
                        LogWarning(string.Format("Missing LogAPI address like (http://localhost/IM/LogAPI/) for subscription with Name = {0}, SubscriptionId = {1} and TenantId = {2}", subscription.Name, subscription.SubscriptionId, subscription.TenantId));
                        continue;
                    }

                    if (subscription.AzureConnectionManager == null)
                        subscription.AzureConnectionManager = new Libraries.Azure.Utils.Managers.AzureConnectionManager(subscription.TenantId, subscription.ClientId, subscription.ClientSecret);
                    var subManager = new Libraries.Azure.Utils.Managers.SubscriptionsManager(ref subscription.AzureConnectionManager);

                    var subscriptions = subManager.GetSubscriptions();
                    if (subscriptions.Count > 0)
                    {
                        //Set subscription name
                        subscription.SubscriptionName = subscriptions.Where(s => string.Compare(s.subscriptionId, subscription.SubscriptionId, true) == 0).First().displayName;
                    }
                    else
                    {
                        // An empty listing becomes an exception so it goes through the same fatal
                        // log path.
                        throw new Exception("Could not get subscription status");
                    }

                    LogHelper logHelper = new LogHelper(ref _settings);
                    logHelper.SyncEvents(subscription);
                }
                catch (Exception ex)
                {
                    LogFatal(string.Format("Could not sync events for subscription with Name = {0}, SubscriptionId = {1} and TenantId = {2}", subscription.Name, subscription.SubscriptionId, subscription.TenantId), ex);
                }
            }

        }
    }
   

}
