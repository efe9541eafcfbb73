/*
 * The health check's four thresholds. None of them is initialised, so each stays null until the
 * settings assign it, and ThrottlingLimit can only warn.
 */
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings
{
    public class HealthCheckConfiguration
    {
        public CountThreshold OrphanedInstances { get; set; }
        public CountThreshold MessagesWithNegativeRefCount { get; set; }
        public CountThreshold MessagesWithoutRefCount { get; set; }
        public WarningCountThreshold ThrottlingLimit { get; set; }
    }
}
