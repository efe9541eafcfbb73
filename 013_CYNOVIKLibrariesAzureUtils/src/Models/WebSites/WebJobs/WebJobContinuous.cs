/*
 * Model of a continuous web job, built by WebJob_ApiResult.ConvertToWebJob when properties.type is
 * "continuous". It carries the job's status, detailed status, log url and run command, plus the
 * subscription, resource group and site it was listed under.
 */
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces;

namespace CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs
{
    public class WebJobContinuous:IWebJob
    {
        /// <summary>
        /// Resource Id
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// Resource Name
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Resource type. ex: Microsoft.Web/sites/webjobs
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// Resource Location
        /// </summary>
        public string location { get; set; }

        public string status { get; set; }
        public string detailed_status { get; set; }
        public string log_url { get; set; }
        public string run_command { get; set; }
        public string resourceGroup { get; set; }
        public string subscriptionId { get; set; }
        public string subscriptionName { get; set; }

        public string webSiteName { get; set; }
        /// <summary>
        /// ConvertToWebJob does not set this, so it stays null unless other code assigns it.
        /// </summary>
        public string tenantId { get; set; }
        }
}
