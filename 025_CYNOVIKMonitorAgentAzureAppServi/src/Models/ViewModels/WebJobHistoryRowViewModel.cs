/*
 * One row of a web job run history. It stores raw values and adds two display helpers: a
 * URL-encoded path, and a status mapped to a label and icon.
 */
using System;
using System.Web;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Models.ViewModels
{
    public class WebJobHistoryRowViewModel
    {
        public string Name { get; set; }

        public string FullPath { get; set; }

        /// <summary>
        /// Computed on every read. HttpUtility.UrlEncode turns spaces into '+' and returns null for
        /// a null FullPath.
        /// </summary>
        public string FullPathEncoded { get { return HttpUtility.UrlEncode(FullPath); } }

        public string FormattedDateTime { get; set; }

        public DateTime DateTime { get; set; }

        public string RunningTime { get; set; }

        public string Status { get; set; }

        public RunStatus CustomRunStatus
        {
            get
            {
                // Matching is exact and case-sensitive. Any other value, including null or
                // "failed", falls through to In Progress with the hourglass icon.
                switch (Status)
                {
                    case "Failed":
                        return new RunStatus("Failed", "fa-close");

                    case "Success":
                        return new RunStatus("Success", "fa-check");

                    case "Cancelled":
                        return new RunStatus("Cancelled", "fa-ban");

                    default:
                        return new RunStatus("In Progress", "fa-hourglass-half");
                }
            }
        }
    }
}
