// Stand-in for Microsoft.BizTalk.ExplorerOM.OrchestrationStatus (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>Orchestration state; the values are those of bts_orchestration.nOrchestrationStatus.</summary>
    public enum OrchestrationStatus
    {
        Unenlisted = 1,
        Enlisted = 2,
        Started = 3
    }
}
