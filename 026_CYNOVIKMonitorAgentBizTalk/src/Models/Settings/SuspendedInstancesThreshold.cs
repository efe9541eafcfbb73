using System.Collections.Generic;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings
{
    /// <summary>Global suspended-instance thresholds, with the ones specific to an application.</summary>
    public class SuspendedInstancesThreshold : CountAndTimeSpanThreshold
    {
        public List<SpecificSuspendedInstancesThreshold> SpecificSuspendedInstancesThreshold { get; set; }
    }
}
