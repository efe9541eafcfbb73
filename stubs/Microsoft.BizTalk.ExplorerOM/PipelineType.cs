// Stand-in for Microsoft.BizTalk.ExplorerOM.PipelineType (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public enum PipelineType
    {
        Receive = 1,
        Send = 2
    }
}
