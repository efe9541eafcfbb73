/*
 * The warning and error counts that the other threshold classes here inherit.
 */
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base
{
    public class CountThreshold : ICountThreshold
    {
        public int WarningThreshold { get; set; }
        public int ErrorThreshold { get; set; }
    }
}
