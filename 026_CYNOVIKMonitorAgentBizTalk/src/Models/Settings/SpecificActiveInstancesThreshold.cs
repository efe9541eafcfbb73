/*
 * Count thresholds that carry the name of the application they belong to.
 */
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings
{
    public class SpecificActiveInstancesThreshold : CountThreshold
    {
        public string ApplicationName { get; set; }
        public string Description { get; set; }
    }
}
