/*
 * Holds the runs of a triggered job; ConvertToList returns that same list, which is null if runs
 * was never set.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs.ApiResult
{
    class WebJobsHistory_ApiResult
    {
        public List<WebJobTriggeredJobRun> runs { get; set; }

        public List<WebJobTriggeredJobRun> ConvertToList()
        {
            return runs;
        }
    }
}
