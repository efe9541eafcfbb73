using System;

namespace CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs
{
    /// <summary>
    /// One run of a triggered job, as the job's latest_run and its history list it. Times are UTC;
    /// output_url points at the run's output log.
    /// </summary>
    public class WebJobTriggeredJobRun
    {
        public string id { get; set; }
        /// <summary>
        /// ex: Success, Failed, Running
        /// </summary>
        public string status { get; set; }
        public DateTime start_time { get; set; }
        public DateTime end_time { get; set; }
        public TimeSpan duration { get; set; }
        public string output_url { get; set; }
    }
}
