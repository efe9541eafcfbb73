/*
 * Per-job override of the triggered thresholds, identified by the job Name and the WebSite it runs
 * on.
 */
using CYNOVIK.MonitorAgent.AzureAppServices.Models.Settings.Abstracts;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Models.Settings
{
    public class WebJobTriggeredSettingsSpecific : TimeSpanAndDurationSettings
    {
        public string Name { get; set; }

        public string WebSite { get; set; }
    }
}
