namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    /// <summary>
    /// Filter
    /// </summary>
    public class BizTalkFilter
    {
        /// <summary>
        /// Name of Filter
        /// </summary>
        public string Filter { get; set; }
    }
}
