/*
 * On each Run, rebuilds the logic apps and fetch errors for every subscription whose Monitor
 * setting is enabled, then publishes both to the shared SourceManager. For each subscription it
 * reuses or creates the Azure connection and resolves the display name. It then fetches the apps
 * and their runs for each configured resource group. Each failure becomes a SubscriptionFetchError
 * plus a log entry, and processing continues: an empty listing, a group with no apps, or an
 * exception at either level. Fresh lists are built each run, so apps from a subscription that now
 * fails drop out of the next snapshot.
 */
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.Azure.Utils.Managers;
using CYNOVIK.Libraries.Azure.Utils.Models.LogicApps;
using CYNOVIK.MonitorAgent.LogicApps.Helpers;
using CYNOVIK.MonitorAgent.LogicApps.Models;
using CYNOVIK.MonitorAgent.LogicApps.Models.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using static CYNOVIK.MonitorAgent.LogicApps.SourceManager;

namespace CYNOVIK.MonitorAgent.LogicApps.WorkerItems
{
    public class LogicAppsMonitorWorkItem : WorkItem
    {
        private ExtendedServiceSettings _settings;
        private SourceManager _sourceManager;
        public LogicAppsMonitorWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings, "LogicAppsMonitorWorkItem")
        {
            _settings = (ExtendedServiceSettings)settings;
            _sourceManager = sourceManager;
        }

        protected override void Run()
        {
            // These lists become the SourceManager snapshot, so a new pair is made on every run.
            List<LogicApp> logicApps = new List<LogicApp>();
            List<SubscriptionFetchError> errors = new List<SubscriptionFetchError>(); 
            
            foreach (var subscription in _settings.Subscriptions.Where(s => s.Monitor.Enabled))
            {
                try
                {
                    // Set only when the subscription listing is non-empty; otherwise this
                    // subscription's groups are not fetched.
                    bool fetchLogicApps = false;
                    //Creates a new AzureConnectionManager based on application settings
                    if (subscription.AzureConnectionManager == null)
                        subscription.AzureConnectionManager = new AzureConnectionManager(subscription.TenantId, subscription.ClientId, subscription.ClientSecret);
                    var subManager = new SubscriptionsManager(ref subscription.AzureConnectionManager);

                    var subscriptions = subManager.GetSubscriptions();
                    if (subscriptions.Count > 0)
                    {
                        // Matches ids case-insensitively; First throws when the id is absent, and
                        // the outer catch records that.
                        subscription.SubscriptionName = subscriptions.Where(s => string.Compare(s.subscriptionId, subscription.SubscriptionId, true) == 0).First().displayName;
                        fetchLogicApps = true;
                    }
                    else
                    {
                        string logText = string.Format("Could not get status of Subscription. SubscriptionId = '{0}' and TenantId = '{1}'", subscription.SubscriptionId, subscription.TenantId);
                        // On a first run SubscriptionName is still null here; on later runs it
                        // keeps the last resolved name.
                        errors.Add(new SubscriptionFetchError(subscription.TenantId, subscription.SubscriptionId, subscription.SubscriptionName, subscription.ResourceGroups.Select(rg => rg.Name)?.ToList(), logText));
                        this.LogFatal(logText);
                    }

                    if (fetchLogicApps)
                    {

                        foreach (var resourceGroup in subscription.ResourceGroups)
                        {
                            try
                            {
                                // One manager per resource group, scoped by subscription id, group
                                // name and display name.
                                var logicAppManager = new LogicAppsManager(ref subscription.AzureConnectionManager, subscription.SubscriptionId, resourceGroup.Name, subscription.SubscriptionName);
                                // Replaces the apps stored on this group by the previous run.
                                resourceGroup.LogicApps = logicAppManager.GetLogicApps();

                                if (resourceGroup == null || resourceGroup.LogicApps.Count > 0)
                                {
                                    // Each app gets the tenant id and its own runs request, so N
                                    // apps cost N extra calls. lastRun is the first element
                                    // returned: runs [R3, R2, R1] give R3.
                                    resourceGroup.LogicApps.ForEach(la =>
                                    {
                                        la.tenantId = subscription.TenantId;
                                        la.runs = logicAppManager.GetLogicAppRunsByName(la.name);
                                        la.lastRun = la.runs.FirstOrDefault();
                                    });
                                    logicApps.AddRange(resourceGroup.LogicApps);
                                }
                                else
                                {
                                    // An empty group is only logged as a warning, but it still
                                    // becomes an error entry, which SourceManager reports as an
                                    // Error resource.
                                    string logText = string.Format("No Logic Apps found for Resource Group = '{0}', SubscriptionId = '{1}' and TenantId = '{2}'.", resourceGroup.Name, subscription.SubscriptionId, subscription.TenantId);
                                    errors.Add(new SubscriptionFetchError(subscription.TenantId, subscription.SubscriptionId, subscription.SubscriptionName, subscription.ResourceGroups.Select(rg => rg.Name)?.ToList(), logText));
                                    this.LogWarning(logText);
                                }


                            }
                            catch (Exception ex)
                            {
                                string logText = string.Format("Could not get Logic Apps for Resource Group = '{0}', SubscriptionId = '{1}' and TenantId = '{2}'. Exception: {3}", resourceGroup.Name, subscription.SubscriptionId, subscription.TenantId, ex.Message);
                                errors.Add(new SubscriptionFetchError(subscription.TenantId, subscription.SubscriptionId, subscription.SubscriptionName, subscription.ResourceGroups.Select(rg => rg.Name)?.ToList(), logText));
                                this.LogFatal(logText, ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string logText = string.Format("Could not get Logic Apps for SubscriptionId = '{0}' and TenantId = '{1}'. Exception: {2}", subscription.SubscriptionId, subscription.TenantId, ex.Message);
                    errors.Add(new SubscriptionFetchError(subscription.TenantId, subscription.SubscriptionId, subscription.SubscriptionName, subscription.ResourceGroups.Select(rg => rg.Name)?.ToList(), logText));
                    this.LogFatal(logText, ex);
                }
            }

            // Published once after all subscriptions, so waiting readers get the whole run at
            // once. With no enabled subscription, both lists are empty.
            this._sourceManager.UpdateLogicApps(logicApps, errors);

        }
    }
   

}
