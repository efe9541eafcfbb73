/*
 * Model of a triggered web job, built by ConvertToWebJob when properties.type is "triggered". It
 * holds the latest run, the history and scheduler log urls, the run command and an optional
 * schedule, plus the listing context.
 */
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces;

namespace CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs
{
    public class WebJobTriggered:IWebJob
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Resource type. ex: Microsoft.Web/sites/webjobs
        /// </summary>
        public string type { get; set; }

        public string location { get; set; }

        public WebJobTriggeredJobRun latest_run { get; set; }
        public string history_url { get; set; }
        public string scheduler_logs_url { get; set; }
        public string run_command { get; set; }
        /// <summary>
        /// Null when the job's settings have no schedule entry.
        /// </summary>
        public string schedule { get; set; }

        public string resourceGroup { get; set; }
        public string subscriptionId { get; set; }
        public string subscriptionName { get; set; }

        public string webSiteName { get; set; }
        public string tenantId { get; set; }
    }
}
