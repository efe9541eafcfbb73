/*
 * Converts a list of web job results into IWebJob models, choosing the concrete type from each
 * entry's properties.type: continuous entries become WebJobContinuous and triggered ones become
 * WebJobTriggered. Each model gets the caller's subscription, resource group and site name
 * alongside the entry's own fields. Entries of any other type map to null instead of being
 * dropped, so the returned list keeps one item per input entry.
 */
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs.ApiResult
{
    class WebJobs_ApiResult
    {
        public List<WebJob_ApiResult> value { get; set; }

        /// <summary>
        /// Gives an empty list when value is null; otherwise the result has the same count and
        /// order as value, with null for each entry whose type was not recognised.
        /// </summary>
        public List<IWebJob> ConvertToList(string subscriptionId, string subscriptionName, string resourceGroup, string siteName)
        {
            var r = new List<IWebJob>();

            if (this.value != null)
            {
                r = value.Select(v => v.ConvertToWebJob(subscriptionId, subscriptionName, resourceGroup, siteName)).ToList();
            }

            return r;
        }
    }


    public class WebJob_ApiResult
    {
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string location { get; set; }
        public WebJobProperties_ApiResult properties { get; set; }


        /// <summary>
        /// The job name comes from properties.name, not from the top-level name field. Example: an
        /// entry with type "triggered" and settings holding schedule "0 0 * * * *" yields a
        /// WebJobTriggered whose schedule is that string.
        /// </summary>
        internal IWebJob ConvertToWebJob(string subscriptionId, string subscriptionName, string resourceGroup, string siteName)
        {

            // String equality here is ordinal and case-sensitive, so a type of "Continuous"
            // matches neither branch and yields null.
            if (this.properties.type != null && this.properties.type == "continuous")
            {
                return new WebJobContinuous()
                {
                    id = this.id,
                    location = this.location,
                    resourceGroup = resourceGroup,
                    subscriptionId = subscriptionId,
                    subscriptionName = subscriptionName,
                    webSiteName = siteName,
                    name = this.properties.name,
                    status = this.properties.status,
                    detailed_status = this.properties.detailed_status,
                    log_url = this.properties.log_url,
                    run_command = this.properties.run_command,
                    type = this.properties.type

                };
            }
            else if (this.properties.type != null && this.properties.type == "triggered")
            {
                // A triggered job takes its history url, scheduler logs url and latest run from
                // properties, where a continuous job takes status, detailed status and log url.
                var o = new WebJobTriggered()
                {
                    id = this.id,
                    location = this.location,
                    resourceGroup = resourceGroup,
                    subscriptionId = subscriptionId,
                    subscriptionName = subscriptionName,
                    webSiteName = siteName,
                    name = this.properties.name,
                    history_url = this.properties.history_url,
                    scheduler_logs_url = this.properties.scheduler_logs_url,
                    latest_run = this.properties.latest_run,
                    run_command = this.properties.run_command,
                    type = this.properties.type
                };


                // The schedule is read only when settings exists and has that key; otherwise
                // schedule stays null.
                if (this.properties.settings != null && this.properties.settings.ContainsKey("schedule"))
                {
                    o.schedule = this.properties.settings["schedule"];
                }

                return o;
            }

            // Reached for any other type, including null; the caller keeps this null in its list.
            return null;
        }
    }
}
