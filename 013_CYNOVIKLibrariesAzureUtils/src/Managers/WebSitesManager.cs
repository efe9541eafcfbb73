using CYNOVIK.Libraries.Azure.Utils.Constants;
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites;
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.ApiResult;
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs;
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs.ApiResult;
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    /// <summary>
    /// Web sites of one resource group and their web jobs. Job lists, details and actions go to the
    /// management service; run history, output and console text are read from the links
    /// (history_url, output_url, log_url) the service hands back with each job.
    /// </summary>
    public class WebSitesManager : _BaseManager
    {
        public WebSitesManager(ref AzureConnectionManager azureConnectionManager, string subscriptionId, string resourceGroup, string subscriptionName) : base(ref azureConnectionManager, subscriptionId, resourceGroup, subscriptionName) { }

        public List<WebSite> GetAll()
        {
            return Get<WebSites_ApiResult>(ResourceUrl("Microsoft.Web/sites", AzureConstants.WebSitesApiVersion)).ConvertToList(_subscriptionId, _subscriptionName, _resourceGroup);
        }

        public List<IWebJob> GetAllWebJobs(string webSiteName)
        {
            return GetWebJobs(webSiteName, "webjobs");
        }

        public List<IWebJob> GetContinuousWebJobs(string webSiteName)
        {
            return GetWebJobs(webSiteName, "continuouswebjobs");
        }

        public List<IWebJob> GetTriggeredWebJobs(string webSiteName)
        {
            return GetWebJobs(webSiteName, "triggeredwebjobs");
        }

        public IWebJob GetContinuousWebJob(string webSiteName, string webJobName)
        {
            return Get<WebJob_ApiResult>(SiteUrl(webSiteName, "continuouswebjobs/" + Uri.EscapeDataString(webJobName))).ConvertToWebJob(_subscriptionId, _subscriptionName, _resourceGroup, webSiteName);
        }

        public IWebJob GetTriggeredWebJob(string webSiteName, string webJobName)
        {
            return Get<WebJob_ApiResult>(SiteUrl(webSiteName, "triggeredwebjobs/" + Uri.EscapeDataString(webJobName))).ConvertToWebJob(_subscriptionId, _subscriptionName, _resourceGroup, webSiteName);
        }

        public string GetContinuousWebJobConsoleText(string webSiteName, string webJobName)
        {
            return GetText(((WebJobContinuous)GetContinuousWebJob(webSiteName, webJobName)).log_url);
        }

        /// <summary>
        /// Never null; the runs come in the order the history lists them.
        /// </summary>
        public List<WebJobTriggeredJobRun> GetTriggeredWebJobHistory(string webSiteName, string webJobName)
        {
            WebJobTriggered webJob = (WebJobTriggered)GetTriggeredWebJob(webSiteName, webJobName);

            return Get<WebJobsHistory_ApiResult>(webJob.history_url).ConvertToList() ?? new List<WebJobTriggeredJobRun>();
        }

        /// <summary>
        /// The output log of the run whose id is runId; throws when the history has no such run.
        /// </summary>
        public string GetTriggeredWebJobOutput(string webSiteName, string webJobName, string runId)
        {
            WebJobTriggeredJobRun run = GetTriggeredWebJobHistory(webSiteName, webJobName).FirstOrDefault(r => r.id == runId);
            if (run == null)
            {
                throw new Exception(string.Format("Run '{0}' not found in the history of Web Job '{1}' on '{2}'", runId, webJobName, webSiteName));
            }
            return GetText(run.output_url);
        }

        /// <summary>
        /// alert receives the service's answer when the run could not be triggered; arguments, when
        /// given, are handed to the job.
        /// </summary>
        public bool RunTriggeredWebJob(string webSiteName, string webJobName, out string alert, string arguments)
        {
            string url = SiteUrl(webSiteName, "triggeredwebjobs/" + Uri.EscapeDataString(webJobName) + "/run");
            if (arguments != null)
            {
                url += "&arguments=" + Uri.EscapeDataString(arguments);
            }
            return Post(url, out alert);
        }

        public bool StartContinuousWebJob(string webSiteName, string webJobName)
        {
            string error;
            return Post(SiteUrl(webSiteName, "continuouswebjobs/" + Uri.EscapeDataString(webJobName) + "/start"), out error);
        }

        public bool StopContinuousWebJob(string webSiteName, string webJobName)
        {
            string error;
            return Post(SiteUrl(webSiteName, "continuouswebjobs/" + Uri.EscapeDataString(webJobName) + "/stop"), out error);
        }

        /// <summary>
        /// Jobs of a type the converter does not know come back as null and are left out.
        /// </summary>
        private List<IWebJob> GetWebJobs(string webSiteName, string path)
        {
            return Get<WebJobs_ApiResult>(SiteUrl(webSiteName, path)).ConvertToList(_subscriptionId, _subscriptionName, _resourceGroup, webSiteName).Where(j => j != null).ToList();
        }

        private string SiteUrl(string webSiteName, string path)
        {
            return ResourceUrl("Microsoft.Web/sites/" + Uri.EscapeDataString(webSiteName) + "/" + path, AzureConstants.WebSitesApiVersion);
        }
    }
}
