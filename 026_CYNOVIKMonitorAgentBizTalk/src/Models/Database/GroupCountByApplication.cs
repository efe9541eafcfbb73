/*
 * One grouped count row, giving how many suspended instances one service of one application has.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models.Database
{
    /// <summary>A row of SuspendedInstances_GroupCountAllActiveByApplication.</summary>
    public class GroupCountByApplication
    {
        public string Application { get; set; }
        public string ServiceName { get; set; }
        public int Count { get; set; }
    }
}
