// Stand-in for Microsoft.BizTalk.ExplorerOM.ServiceState (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>
    /// State of a port or orchestration as the management database holds it (nPortStatus,
    /// nOrchestrationStatus); the agent compares those integer columns with these values.
    /// </summary>
    public static class ServiceState
    {
        public const int Unenlisted = 1;
        public const int Stopped = 2;
        public const int Started = 3;
    }
}
