using CYNOVIK.MonitorAgent.AzureAppServices.Models.Settings.Abstracts;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Models.Settings
{
    /// <summary>
    /// Limits that apply to every triggered job in the resource group unless a specific entry
    /// overrides them.
    /// </summary>
    public class WebJobTriggeredSettings : TimeSpanAndDurationSettings
    {
        public bool Enabled { get; set; }

        /// <summary>
        /// List of specific Web Jobs check to override settings on it
        /// </summary>
        public List<WebJobTriggeredSettingsSpecific> SpecificWebJobs { get; set; }
    }
}
