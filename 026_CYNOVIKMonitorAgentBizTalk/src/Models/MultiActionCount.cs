/*
 * Tallies the successes and failures of a bulk action. Both counts start at zero.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class MultiActionCount
    {
        public int SucceedCount { get; set; }
        public int FailCount { get; set; }
    }
}
