/*
 * Global active-instance count thresholds with per-application overrides; the override list starts
 * empty and is null only if assigned so.
 */
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings
{
    public class ActiveInstancesThreshold : CountThreshold
    {
        public List<SpecificActiveInstancesThreshold> SpecificActiveInstancesThreshold { get; set; } = new List<SpecificActiveInstancesThreshold>();
    }
}
