// Stand-in for Microsoft.BizTalk.ExplorerOM.PortStatus (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>Send port (group) state; the values are those of bts_sendport.nPortStatus.</summary>
    public enum PortStatus
    {
        Bound = 1,
        Stopped = 2,
        Started = 3
    }
}
