/*
 * Names job run outcomes with explicit integer codes zero through four.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public enum JobHistoryRunStatus
    {
        FAILED = 0,
        SUCCEEDED = 1,
        RETRY = 2,
        CANCELLED = 3,
        INPROGRESS = 4
    }
}
