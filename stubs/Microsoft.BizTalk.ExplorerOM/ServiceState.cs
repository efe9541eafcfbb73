// Stand-in for Microsoft.BizTalk.ExplorerOM.ServiceState (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>State of a port or orchestration as the management database holds it.</summary>
    public enum ServiceState
    {
        Unenlisted = 1,
        Stopped = 2,
        Started = 3
    }
}
