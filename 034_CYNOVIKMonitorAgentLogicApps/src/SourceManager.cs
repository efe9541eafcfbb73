/*
 * Holds the latest logic apps and fetch errors published by the monitor work item and turns them
 * into a Source. UpdateLogicApps stores both lists, and then clears Updating. GetSource,
 * GetLogicApp and GetLogicApps check Updating every 100 ms and read only after it is false.
 * Because the constructor sets Updating to true, every reader waits until the first
 * UpdateLogicApps call. GetSource numbers applications from 1 upward, errors first and then logic
 * apps. Each app yields a state resource in category 1 and a last-run resource in category 2.
 */
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.Libraries.Azure.Utils.Models.LogicApps;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.LogicApps.Models;
using CYNOVIK.MonitorAgent.LogicApps.Models.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace CYNOVIK.MonitorAgent.LogicApps
{
    public class SourceManager : Log4NetLogger
    {
        private ExtendedServiceSettings _settings;
        private string filename = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\result.json";
        private List<LogicApp> _logicApps { get; set; }
        private List<SubscriptionFetchError> _errors { get; set; }
        public bool Updating { get; set; }
        /// <summary>
        /// The settings object must be an ExtendedServiceSettings, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public SourceManager(ref IServiceSettings settings) : base(ref settings, "SourceManager")
        {
            _settings = (ExtendedServiceSettings)settings;
            Updating = true;
        }
        internal Source GetSource()
        {
            // Started on entry so the debug log can report the waiting time separately from the
            // total time.
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            watch.Start();
            // The wait has no timeout, so the call lasts until a snapshot has been published.
            while (this.Updating)
            {
                if (!this.Updating)
                    break;
                Thread.Sleep(100);
            }
            // Read before building, so it measures only the wait; the later Elapsed read covers
            // both the wait and the building.
            double timeWaited = watch.Elapsed.TotalMilliseconds;
            Source source = new Source();
            // These ids match the CategoryId values set below: 1 for error entries and app state,
            // 2 for last-run entries.
            source.Categories = new List<Category>() {
                    new Category(){ CategoryId = 1, Description = "", Name = "Logic App"},
                    new Category(){CategoryId = 2, Description = "", Name = "Logic App - Runs"}
                };
            source.Applications = new List<Application>();
            source.Resources = new List<Resource>();
            var logicAppsGroupedBySubscription = _logicApps.GroupBy(la => la.subscriptionId);
            // One counter is shared by both loops. For example, two errors and three apps get ids
            // 1 and 2 for the errors and 3 to 5 for the apps.
            Int32 applicationId = 1;
            foreach (SubscriptionFetchError error in _errors)
            {
                // Named as subscriptionId, then the comma-joined group names, then Unknown,
                // because no single app is known for a failed fetch.
                source.Applications.Add(new Application()
                {
                    ApplicationId = applicationId,
                    Name = string.Format("{0}/{1}/{2}", error.SubscriptionId, string.Join(",", error.ResourceGroups), "Unknown"),
                    Description = ""
                });
                source.Resources.Add(new Resource()
                {
                    CategoryId = 1,
                    ApplicationId = applicationId,
                    Description = "",
                    LogText = error.LogText,
                    Name = string.Format("Logic Apps in {0}", error.SubscriptionName),
                    StatusCode = ResourceStatusCode.Error
                });
                applicationId++;
            }

            foreach (var la in _logicApps)
            {
                ResourceStatusCode resourceStatus;
                string logText = string.Empty;
                //Logic app state refers to whether the Logic app is currently enabled or disabled.
                if (la.state == "Enabled")
                {
                    resourceStatus = ResourceStatusCode.Ok;
                }
                else
                {

                    // Any state other than Enabled counts as Error. Disabled and Suspended are
                    // reported as the bare word, and any other state gets a sentence: state
                    // "Deleted" gives "Logic app state is Deleted".
                    resourceStatus = ResourceStatusCode.Error;

                    switch (la.state)
                    {
                        case "Disabled":
                        case "Suspended":
                            logText = la.state;
                            break;
                        default:
                            logText = String.Format("Logic app state is {0}", la.state);
                            break;
                    }
                }

                // The name is built from subscriptionName, resourceGroupName and name, the same
                // three values GetLogicApp matches on.
                source.Applications.Add(new Application()
                {
                    ApplicationId = applicationId,
                    Name = string.Format("{0}/{1}/{2}", la.subscriptionName, la.resourceGroupName, la.name),
                    Description = ""
                });
                source.Resources.Add(new Resource()
                {
                    CategoryId = 1,
                    ApplicationId = applicationId,
                    Description = "",
                    LogText = logText,
                    Name = la.name,
                    StatusCode = resourceStatus
                });

                // An app with no run is reported as Ok with an explanatory text, so a new app is
                // not flagged.
                if (la.lastRun == null)
                {
                    source.Resources.Add(new Resource()
                    {
                        CategoryId = 2, //because this is not related to logic app but its runs
                        ApplicationId = applicationId,
                        Description = string.Format("The last run of the logic app '{0}'.", la.name),
                        LogText = string.Format("Logic app does not yet have a run."),
                        Name = string.Format("{0}", la.name),
                        StatusCode = ResourceStatusCode.Ok
                    });
                }
                else
                {
                    // Only SUCCEEDED maps to Ok; every other run status maps to Error, and the log
                    // text stays empty either way.
                    var statusCode = (la.lastRun.status == LogicAppRunStatus.SUCCEEDED) ? ResourceStatusCode.Ok : ResourceStatusCode.Error;
                    var logtext = string.Empty;                    
                    source.Resources.Add(new Resource()
                    {
                        CategoryId = 2, //because this is not related to logic app but its runs
                        ApplicationId = applicationId,
                        Description = string.Format("The last run of the logic app '{0}'.", la.name),
                        LogText = logtext,
                        Name = string.Format("{0}", la.name),
                        StatusCode = statusCode
                    });
                }
                applicationId++;
            }

            // Picks the message with the wait time whenever any wait was measured.
            if (timeWaited > 0)
            {
                this.LogDebug(String.Format("Time used to deliver source {0} ms after waiting for data update in {1} ms", watch.Elapsed.TotalMilliseconds, timeWaited), null);
            }
            else
            {
                this.LogDebug(String.Format("Time used to deliver source {0} ms", watch.Elapsed.TotalMilliseconds, timeWaited), null);
            }


            return source;
        }
        /// <summary>
        /// After the same wait, returns the first app matching all three names with case-sensitive
        /// equality, or null if none matches.
        /// </summary>
        internal LogicApp GetLogicApp(string subscriptionName, string resourceGroupName, string logicAppName)
        {
            while (this.Updating)
            {
                if (!this.Updating)
                    break;
                Thread.Sleep(100);
            }
            return _logicApps.FirstOrDefault(s => s.subscriptionName == subscriptionName && s.resourceGroupName == resourceGroupName && s.name == logicAppName);
        }
        /// <summary>
        /// Stores the given lists themselves, not copies. Updating turns false only after both
        /// assignments, and that is what releases waiting readers.
        /// </summary>
        internal void UpdateLogicApps(List<LogicApp> logicApps, List<SubscriptionFetchError> errors)
        {
            this.Updating = true;
            this._logicApps = logicApps;
            this._errors = errors;
            this.Updating = false;

        }
        /// <summary>
        /// Returns the stored list instance itself after waiting.
        /// </summary>
        internal List<LogicApp> GetLogicApps()
        {
            while (this.Updating)
            {
                if (!this.Updating)
                    break;
                Thread.Sleep(100);
            }
            return _logicApps;

        }
    }
}
