/*
 * A threshold with a warning level only and no error level.
 */
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base
{
    public class WarningCountThreshold : IWarningCountThreshold
    {
        public int WarningThreshold { get; set; }
    }
}
