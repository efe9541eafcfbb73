/*
 * Count and time span thresholds for one port, named by PortName and told apart by its port type.
 */
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings
{
    public class SpecificSuspendedInstancesByServiceThreshold : CountAndTimeSpanThreshold
    {
        public string PortName { get; set; }
        public SuspendedInstansesPortType PortType { get; set; }
    }
}
