/*
 * Holds the latest web-job list published by the polling work item and turns it into a Source with
 * fixed categories, one application per subscription/resourceGroup/site key, and one graded
 * resource per job. Updating starts true and is cleared only by UpdateWebJobs, so GetSource,
 * GetWebJob and GetWebJobs sleep in 100 ms steps until the first list arrives. Triggered jobs are
 * graded by last-run status, then by how long ago they started and how long they ran, against
 * subscription thresholds that per-job settings override. Continuous jobs are graded by status
 * alone.
 */
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs;

using CYNOVIK.MonitorAgent.AzureAppServices.Models;
using CYNOVIK.MonitorAgent.AzureAppServices.Models.Settings;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using DataContract = CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.AzureAppServices
{
    public class SourceManager : Log4NetLogger
    {
        private const string ERROR_WEBJOB_NOT_IN_EXPECTED_TIME_FRAME = "Web Job has NOT run within the expected time frame";
        private const string ERROR_WEBJOB_NOT_IN_EXPECTED_DURATION   = "Web Job took too long time to execute";

        /// <summary>
        /// Null until UpdateWebJobs first runs; each poll replaces the whole list rather than
        /// editing it.
        /// </summary>
        private List<Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces.IWebJob> _webJobs { get; set; }
        private ExtendedServiceSettings _settings;

        /// <summary>
        /// Starts true, so readers block until the first UpdateWebJobs call stores a list and
        /// clears it.
        /// </summary>
        public bool Updating { get; set; }

        /// <summary>
        /// The settings must be an ExtendedServiceSettings; any other type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public SourceManager(ref IServiceSettings settings) : base(ref settings, "SourceManager")
        {
            _settings = (ExtendedServiceSettings)settings;
            Updating = true;
        }
        
        /// <summary>
        /// Builds a fresh Source from the current job list on each call: three fixed categories,
        /// one application per distinct subscription/resourceGroup/site key, and one resource per
        /// triggered or continuous job.
        /// </summary>
        internal DataContract.Source GetSource()
        {
            // Started before the wait loop, so the elapsed time read after the loop is the time
            // spent waiting for the first update.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            #region wait for updated sources
            
            //Wait for update
            while (Updating == true)
            {
                if (Updating == false)
                    break;

                // Polls every 100 ms; the calling thread stays here until UpdateWebJobs has run at
                // least once, which the work item delays while its early runs fail.
                Thread.Sleep(100);
            }
            
            #endregion wait for updated sources

            double waitMilliseconds = sw.Elapsed.TotalMilliseconds;

            DataContract.Source source = new DataContract.Source();
            #region categories

            // Category IDs are fixed: triggered jobs get 2 and continuous jobs get 3 below, while
            // no resource built here uses 1.
            source.Categories = new List<DataContract.Category>()
            {
                new DataContract.Category() { CategoryId = 1, Description = "", Name = "Logic App"         },
                new DataContract.Category() { CategoryId = 2, Description = "", Name = "Web Job - Triggered"   },
                new DataContract.Category() { CategoryId = 3, Description = "", Name = "Web Job - Continuous" }
            };
            #endregion categories

            #region applications

            source.Applications = new List<DataContract.Application>();
            source.Resources = new List<DataContract.Resource>();

            // Application IDs start at 1 and follow first appearance; for example, jobs on sites
            // A, A and B under the same subscription and group give sub/rg/A = 1 and sub/rg/B = 2.
            int counter = 1;
            foreach ( string app in _webJobs.Select(j => string.Format("{0}/{1}/{2}", j.subscriptionName, j.resourceGroup, j.webSiteName)).Distinct() )
            {
                source.Applications.Add(new DataContract.Application()
                {
                    ApplicationId = counter,
                    Name = app,
                    Description = ""
                });
                counter++;
            }
            #endregion applications

            #region Resources
            // Because the type checks are exact, any other IWebJob type, including subclasses of
            // these two, adds no resource.
            foreach (Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces.IWebJob webJob in _webJobs)
            {
                // counter is reused here to hold the job's application ID, looked up by the same
                // key built above.
                counter = GetApplicationId(source.Applications, webJob);
                if (webJob.GetType() == typeof(WebJobTriggered))
                    source.Resources.Add(GetWebJobTriggered((WebJobTriggered)webJob, counter));
                else if (webJob.GetType() == typeof(WebJobContinuous))
                    source.Resources.Add(GetWebJobContinuous((WebJobContinuous)webJob, counter));
            }
            #endregion Resources


            if (waitMilliseconds > 0) 
                LogDebug(string.Format("Time used to deliver source {0} ms after waiting for data update in {1} ms", sw.Elapsed.TotalMilliseconds, waitMilliseconds));
            else
                LogDebug(string.Format("Time used to deliver source {0} ms", sw.Elapsed.TotalMilliseconds, waitMilliseconds));


            sw.Stop();

            return source;
        }

        private DataContract.Resource GetWebJobTriggered(WebJobTriggered webJob, int applicationId)
        {
            string logText = "";
            DataContract.ResourceStatusCode statusCode;

            #region initial statuses
            // A job with no recorded run is a Warning, not an Error.
            if (webJob.latest_run == null)
            {
                statusCode = DataContract.ResourceStatusCode.Warning;
                logText = "Web Job has never run";
            }
            else if (webJob.latest_run.status == "Success" || webJob.latest_run.status == "Running")
                statusCode = DataContract.ResourceStatusCode.Ok;
            else if (webJob.latest_run.status == "Failed")
            {
                statusCode = DataContract.ResourceStatusCode.Error;
                logText = "Failed";
            }
            else
            {
                // Status strings are compared exactly and case-sensitively, so any other value,
                // including a differently cased one, becomes an Error that quotes the status.
                statusCode = DataContract.ResourceStatusCode.Error;
                logText = string.Format("Web Job status is {0}", webJob.latest_run.status);
            }
            #endregion initial statuses



            DataContract.Resource resource = new DataContract.Resource
            {
                CategoryId = 2,
                ApplicationId = applicationId,
                Description = "",
                LogText = logText,
                Name = webJob.name,
                StatusCode = statusCode
            };

            // Only jobs that have a run and an Ok status get the time-frame and duration checks; a
            // Warning or Error taken from the status is final.
            if (webJob.latest_run != null && statusCode == DataContract.ResourceStatusCode.Ok)
            {
                // The job's subscription is found by SubscriptionId, ResourceGroup and TenantId,
                // where tenantId was stamped by the work item. Both evaluators read its settings
                // without a null check, so a match is required.
                Subscription subscription = _settings.Subscriptions.FirstOrDefault(s =>
                    s.SubscriptionId == webJob.subscriptionId &&
                    s.ResourceGroup == webJob.resourceGroup &&
                    s.TenantId == webJob.tenantId);

                #region evaluate time frame

                // A check result replaces the current status and text only when it compares
                // greater in the enum order, so a later check never lowers an earlier outcome.
                statusCode = EvaluateExpectedTimeFram(webJob, subscription, out logText);
                if (statusCode > resource.StatusCode)
                {
                    resource.StatusCode     = statusCode;
                    resource.LogText   = logText;
                }

                #endregion evaluate time frame

                #region evaluate duration of run

                // Here statusCode still holds the time-frame result, so the duration check is
                // skipped when that result is Error or compares above it.
                if (statusCode < DataContract.ResourceStatusCode.Error)
                {
                    statusCode = EvaluateExpectedDuration(webJob, subscription, out logText);
                    if (statusCode > resource.StatusCode)
                    {
                        resource.StatusCode   = statusCode;
                        resource.LogText = logText;
                    }
                }



                #endregion evaluate duration of run
            }

            return resource;
        }

        /// <summary>
        /// Grades the latest run's duration in seconds against error and warning thresholds, where
        /// a value below 0 disables a threshold. With error 600 and warning 300, a 400-second run
        /// gives Warning and a 700-second run gives Error; with error -1 and warning 300, a
        /// 700-second run gives Warning.
        /// </summary>
        private DataContract.ResourceStatusCode EvaluateExpectedDuration(WebJobTriggered webJob, Subscription subscription, out string logText)
        {
            double jobDuration      = webJob.latest_run.duration.TotalSeconds;
            int    GenericDurationError   = subscription.WebJobsTriggered.DurationError;
            int    GenericDurationWarning = subscription.WebJobsTriggered.DurationWarning;

            #region Read Specific settings
            // A per-job entry matched by job name and site replaces both thresholds, even one set
            // to -1, which then disables that check.
            WebJobTriggeredSettingsSpecific specificSettings = subscription.WebJobsTriggered.SpecificWebJobs.FirstOrDefault(wj => wj.Name == webJob.name &&wj.WebSite == webJob.webSiteName);
            if (specificSettings != null)
            {
                GenericDurationError   = specificSettings.DurationError;
                GenericDurationWarning = specificSettings.DurationWarning;
            }
            #endregion Read Specific settings

            #region Evaluating duration values
            if (GenericDurationError > -1 && jobDuration > GenericDurationError)
            {
                logText = ERROR_WEBJOB_NOT_IN_EXPECTED_DURATION;
                return DataContract.ResourceStatusCode.Error;
            }
            else if (GenericDurationWarning > -1 && jobDuration > GenericDurationWarning)
            {
                logText = ERROR_WEBJOB_NOT_IN_EXPECTED_DURATION;
                return DataContract.ResourceStatusCode.Warning;
            }
            else
            {
                logText = "";
                return DataContract.ResourceStatusCode.Ok;
            }
            #endregion Evaluating duration values

        }

        /// <summary>
        /// Grades how long ago the latest run started against DateTime.UtcNow: older than the error
        /// span gives Error, otherwise older than the warning span gives Warning. With spans
        /// "1.00:00:00" and "06:00:00", a start 8 hours ago gives Warning and one 30 hours ago
        /// gives Error.
        /// </summary>
        private DataContract.ResourceStatusCode EvaluateExpectedTimeFram(WebJobTriggered webJob, Subscription subscription, out string logText)
        {
            DateTime lastRun               = webJob.latest_run.start_time;
            string GenericTimeSpanError   = subscription.WebJobsTriggered.ErrorTimeSpan;
            string GenericTimeSpanWarning = subscription.WebJobsTriggered.WarningTimeSpan;

            #region Read Specific settings
            WebJobTriggeredSettingsSpecific specificSettings = subscription.WebJobsTriggered.SpecificWebJobs.FirstOrDefault(wj => wj.Name == webJob.name &&wj.WebSite == webJob.webSiteName);

            #endregion Read Specific settings

            try
            {
                #region Evaluating time frame
                // A matching per-job entry replaces both spans; a null or empty span there turns
                // that check off.
                if (specificSettings != null)
                {
                    GenericTimeSpanError = specificSettings.ErrorTimeSpan;
                    GenericTimeSpanWarning = specificSettings.WarningTimeSpan;
                }
                // A start time of DateTime.MinValue skips both checks and yields Ok.
                // TimeSpan.Parse runs only after the other conditions pass, and a malformed span
                // throws into the catch.
                if (!string.IsNullOrEmpty(GenericTimeSpanError) && lastRun != DateTime.MinValue && lastRun < DateTime.UtcNow.Subtract(TimeSpan.Parse(GenericTimeSpanError)))
                {
                    logText = ERROR_WEBJOB_NOT_IN_EXPECTED_TIME_FRAME;
                    return DataContract.ResourceStatusCode.Error;
                }
                else if (!string.IsNullOrEmpty(GenericTimeSpanWarning) && lastRun != DateTime.MinValue && lastRun < DateTime.UtcNow.Subtract(TimeSpan.Parse(GenericTimeSpanWarning)))
                {
                    logText = ERROR_WEBJOB_NOT_IN_EXPECTED_TIME_FRAME;
                    return DataContract.ResourceStatusCode.Warning;
                }
                else
                {
                    logText = "";
                    return DataContract.ResourceStatusCode.Ok;
                }
                #endregion Evaluating time frame
            }
            catch (Exception exp)
            {

                // Parse failures become Unknown, with a message that points at either the
                // subscription-wide or the per-job span configuration.
                LogError("Could not evaluate Warning/Error Time Span", exp);
                if (specificSettings == null)
                    logText = string.Format("Check the configuration of the Warning/Error Time Span for Resource Group: {0}", subscription.ResourceGroup);
                else
                    logText = string.Format("Check the specific Web Jobs configuration of the Warning/Error Time Span for Resource Group: {0}", subscription.ResourceGroup);

                return DataContract.ResourceStatusCode.Unknown;
            }

        }

        /// <summary>
        /// Continuous jobs are graded by status alone, with no time or duration checks.
        /// </summary>
        private static DataContract.Resource GetWebJobContinuous(WebJobContinuous webJob, int applicationId)
        {
            string logText = "";
            DataContract.ResourceStatusCode statusCode;

            // Success, Running, Initializing and PendingRestart all count as Ok; matching is exact
            // and case-sensitive.
            if (webJob.status == "Success" || webJob.status == "Running" || webJob.status == "Initializing")
                statusCode = DataContract.ResourceStatusCode.Ok;
            else if (webJob.status == "PendingRestart")
                statusCode = DataContract.ResourceStatusCode.Ok;
            else
            {
                statusCode = DataContract.ResourceStatusCode.Error;
                // Every other status is an Error; Stopped gets a short text, and other statuses
                // are quoted.
                if (webJob.status == "Stopped")
                    logText = "Stopped";
                else
                    logText = string.Format("Web Job status is {0}", webJob.status);
            }

            DataContract.Resource resource = new DataContract.Resource
            {
                CategoryId = 3,
                ApplicationId = applicationId,
                Description = "",
                LogText = logText,
                Name = webJob.name,
                StatusCode = statusCode
            };

            return resource;
        }

        /// <summary>
        /// Finds the application whose name equals the job's subscription/resourceGroup/site key
        /// and returns its ID, or 0 when none matches; in GetSource each such key was added
        /// beforehand.
        /// </summary>
        private static int GetApplicationId(IList<DataContract.Application> applications, Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces.IWebJob webJob)
        {
            DataContract.Application application = applications.Where(a => string.Compare(a.Name, string.Format("{0}/{1}/{2}", webJob.subscriptionName, webJob.resourceGroup, webJob.webSiteName)) == 0).FirstOrDefault();
            return application == null ? 0 : application.ApplicationId;
        }

        /// <summary>
        /// applicationName must be a subscription/resourceGroup/site key as built in GetSource.
        /// With fewer than three slash-separated parts the indexing throws, and the third part is
        /// compared to the site name, not the job name.
        /// </summary>
        internal Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces.IWebJob GetWebJob(string resourceName, string applicationName)
        {
            string[] appSplit = applicationName.Split('/');
            string subscriptionName = appSplit[0];
            string resourceGroup = appSplit[1];
            string webJobName = appSplit[2];


            #region wait for updated sources

            //Wait for update
            while (Updating == true)
            {
                if (Updating == false)
                    break;

                Thread.Sleep(100);
            }

            #endregion wait for updated sources

            // Returns null when no job matches the name and all three key parts.
            return _webJobs.FirstOrDefault(s => s.name == resourceName && s.subscriptionName == subscriptionName && s.resourceGroup == resourceGroup && s.webSiteName == webJobName);
        }

        /// <summary>
        /// Swaps in the new list and then clears Updating, which releases any caller waiting in the
        /// getters; the list reference is stored as given, not copied.
        /// </summary>
        internal void UpdateWebJobs(List<Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces.IWebJob> webJobs)
        {
            Updating = true;
            _webJobs = webJobs;
            Updating = false;
        }

        /// <summary>
        /// Returns the shared list instance itself after the same wait, so callers hold the object
        /// that stays current until the next update.
        /// </summary>
        internal List<Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces.IWebJob> GetWebJobs()
        {
            #region wait for updated sources

            //Wait for update
            while (Updating == true)
            {
                if (Updating == false)
                    break;

                Thread.Sleep(100);
            }

            #endregion wait for updated sources

            return _webJobs;
        }
    }
}
