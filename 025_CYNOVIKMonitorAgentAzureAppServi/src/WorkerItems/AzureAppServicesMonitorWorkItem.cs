/*
 * Collects web jobs across all configured subscriptions on each run and hands the combined list to
 * the shared SourceManager. For each subscription it lazily builds a connection manager and looks
 * up the display name, lists sites, and fetches continuous, triggered or both kinds of jobs per
 * site in parallel tasks that each retry once. A failure is logged and drops that subscription's
 * jobs for the run. The list is published only after a clean run or a long enough failure streak,
 * so short outages keep the last published list.
 */
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;

using CYNOVIK.Libraries.Azure.Utils.Managers;
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites;
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces;
using CYNOVIK.MonitorAgent.AzureAppServices.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using AzureSubscription = CYNOVIK.Libraries.Azure.Utils.Models.Subscriptions.Subscription;

namespace CYNOVIK.MonitorAgent.AzureAppServices.WorkerItems
{
    public class AzureAppServicesMonitorWorkItem : WorkItem
    {
        private ExtendedServiceSettings    _settings;
        private SourceManager       _sourceManager;
        /// <summary>
        /// Counts consecutive runs with at least one failed subscription; a run with no failure
        /// resets it to 0.
        /// </summary>
        private int                 _errorCounter = 0;

        public AzureAppServicesMonitorWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings, "AzureAppServicesMonitorWorkItem")
        {
            _settings = (ExtendedServiceSettings)settings;
            _sourceManager = sourceManager;
        }

        protected override void Run()
        {
            // Gathers jobs from all subscriptions for this run only; a subscription that fails
            // contributes none.
            List<IWebJob> webJobs = new List<IWebJob>();
            
            bool logFatalError = false;
            foreach(Subscription subscription in _settings.Subscriptions)
            {
                #region Get Web Jobs
                try
                {
                    // The connection and display name are resolved once and cached on the
                    // Subscription object, so later runs skip this block.
                    if (subscription.AzureConnectionManager == null || subscription.SubscriptionName == null)
                    {
                        if (subscription.AzureConnectionManager == null)
                            subscription.AzureConnectionManager = new AzureConnectionManager(subscription.TenantId, subscription.ClientId, subscription.ClientSecret);
                        SubscriptionsManager subscriptionsManager = new SubscriptionsManager(ref subscription.AzureConnectionManager);

                        List<AzureSubscription> subscriptions = subscriptionsManager.GetSubscriptions();
                        // The id is matched ignoring case. First throws when the id is absent, and
                        // like the empty-list exception this lands in the catch and counts as a
                        // failure.
                        if (subscriptions.Count > 0)
                            subscription.SubscriptionName = subscriptions.Where(s => string.Compare(s.subscriptionId, subscription.SubscriptionId, true) == 0).First().displayName;
                        else
                            throw new Exception("Could not get subscription status");
                    }

                    // Sites are listed only when at least one job kind is enabled.
                    if (
                        (subscription.WebJobsContinuous != null && subscription.WebJobsContinuous.Enabled) ||
                        (subscription.WebJobsTriggered != null && subscription.WebJobsTriggered.Enabled)
                    )
                    {
                        WebSitesManager wsm = new WebSitesManager(ref subscription.AzureConnectionManager, subscription.SubscriptionId, subscription.ResourceGroup, subscription.SubscriptionName);
                        List<WebSite> webSites = wsm.GetAll();
                        // Only sites whose kind is null or exactly "app" are checked for jobs.
                        webSites = webSites.Where(ws => ws.kind == null || ws.kind == "app").ToList();

                        // One task per site; every slot is filled because the enclosing condition
                        // guarantees that one of the three branches below matches.
                        Task<List<IWebJob>>[] taskArray = new Task<List<IWebJob>>[webSites.Count];

                        int i = 0;
                        foreach (WebSite webSite in webSites)
                        {
                            if (
                                subscription.WebJobsContinuous != null && subscription.WebJobsContinuous.Enabled &&
                                subscription.WebJobsTriggered != null && subscription.WebJobsTriggered.Enabled
                                )
                            {
                                taskArray[i] = GetAllWebJobs(wsm, webSite.name);
                            }
                            else if (
                                subscription.WebJobsContinuous != null && subscription.WebJobsContinuous.Enabled)
                            {
                                taskArray[i] = GetContinuousWebJobs(wsm, webSite.name);
                            }
                            else if (
                                subscription.WebJobsTriggered != null && subscription.WebJobsTriggered.Enabled)
                            {
                                taskArray[i] = GetTriggeredWebJobs(wsm, webSite.name);
                            }
                            i++;
                        }

                        var webJobsNew = new List<IWebJob>();
                        // WaitAll throws if any task failed after its retry, which sends the whole
                        // subscription to the catch so none of its jobs are kept.
                        Task.WaitAll(taskArray);                        
                        foreach(Task<List<IWebJob>> t in taskArray)
                        {
                            webJobsNew.AddRange(t.Result);
                        }

                        // tenantId is stamped so SourceManager can match each job back to its
                        // subscription's thresholds.
                        webJobsNew.ForEach(wj => wj.tenantId = subscription.TenantId);

                        //store the result
                        subscription.InternalWebJobs = webJobsNew;

                        webJobs.AddRange(webJobsNew);
                    }
                }
                catch (Exception exp)
                {
                    logFatalError = true;
                    LogFatal(string.Format("Could not get Web Jobs for Resource Group = '{0}', SubscriptionId = '{1}' and TenantId = '{2}'", subscription.ResourceGroup, subscription.SubscriptionId, subscription.TenantId), exp);
                }
                #endregion
            }

            #region Update list of Web Jobs

            // Example: a failing run, another failing run, then a clean run give counts 1, 2, 0.
            if (logFatalError)
                _errorCounter++;
            else
                _errorCounter = 0;

            // Publishing happens on a clean run, or from the sixth failing run in a row onward. Up
            // to five failing runs keep the previous list; after that, each failing run publishes
            // whatever it gathered.
            if (_errorCounter == 0 || _errorCounter > 5)
            {
                //update the list of Web Jobs to monitor
                _sourceManager.UpdateWebJobs(webJobs);
            }

            #endregion
        }

        /// <summary>
        /// Fetches both job kinds for one site on the thread pool, retrying once on any exception;
        /// a second failure faults the task.
        /// </summary>
        private Task<List<IWebJob>> GetAllWebJobs(WebSitesManager wsm, string webSiteName)
        {

            Task<List<IWebJob>> taskResult = Task.Run(() => 
            {
                List<IWebJob> webJobs;
                try
                {
                    webJobs = wsm.GetAllWebJobs(webSiteName);
                }
                catch(Exception)
                {
                    webJobs = wsm.GetAllWebJobs(webSiteName);
                }
                return webJobs;
            });


            return taskResult;
        }

        /// <summary>
        /// Same as GetAllWebJobs, limited to continuous jobs.
        /// </summary>
        private Task<List<IWebJob>> GetContinuousWebJobs(WebSitesManager wsm, string webSiteName)
        {

            Task<List<IWebJob>> taskResult = Task.Run(() =>
            {
                List<IWebJob> webJobs;
                try
                {
                    webJobs = wsm.GetContinuousWebJobs(webSiteName);
                }
                catch (Exception)
                {
                    webJobs = wsm.GetContinuousWebJobs(webSiteName);
                }
                
                return webJobs;
            });


            return taskResult;
        }

        /// <summary>
        /// Same as GetAllWebJobs, limited to triggered jobs.
        /// </summary>
        private Task<List<IWebJob>> GetTriggeredWebJobs(WebSitesManager wsm, string webSiteName)
        {

            Task<List<IWebJob>> taskResult = Task.Run(() =>
            {
                List<IWebJob> webJobs;
                try
                {
                    webJobs = wsm.GetTriggeredWebJobs(webSiteName);
                }
                catch (Exception)
                {
                    webJobs = wsm.GetTriggeredWebJobs(webSiteName);
                }

                
                return webJobs;
            });


            return taskResult;
        }
    }
}
