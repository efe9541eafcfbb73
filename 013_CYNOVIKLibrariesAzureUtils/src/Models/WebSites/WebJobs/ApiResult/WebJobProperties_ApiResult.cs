using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs.ApiResult
{
    /// <summary>
    /// Job properties as returned; type ("continuous" or "triggered") picks which members are
    /// filled. log_url and history_url are links to the site's own job service.
    /// </summary>
    public class WebJobProperties_ApiResult
    {
        public string name { get; set; }
        public string type { get; set; }
        public string status { get; set; }
        public string detailed_status { get; set; }
        public string log_url { get; set; }
        public string run_command { get; set; }
        public string history_url { get; set; }
        public string scheduler_logs_url { get; set; }
        public WebJobTriggeredJobRun latest_run { get; set; }
        public Dictionary<string, string> settings { get; set; }
    }
}
