using System.Collections.Generic;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings
{
    /// <summary>Suspended-instance thresholds of one application, and of its ports when counted by service.</summary>
    public class SpecificSuspendedInstancesThreshold : CountAndTimeSpanThreshold
    {
        public string ApplicationName { get; set; }
        public string Description { get; set; }
        public bool UseGlobalThresholds { get; set; }
        public List<SpecificSuspendedInstancesByServiceThreshold> SpecificServicesThreshold { get; set; }
    }
}
