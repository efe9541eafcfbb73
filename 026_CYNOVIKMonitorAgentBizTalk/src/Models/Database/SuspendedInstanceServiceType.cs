/*
 * Service kind of a suspended instance; Unknown, listed first, is the default.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models.Database
{
    public enum SuspendedInstanceServiceType
    {
        Unknown,

        Orchestration,

        ReceivePort,

        SendPort
    }
}
