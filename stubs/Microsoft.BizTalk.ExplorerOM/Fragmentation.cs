// Stand-in for Microsoft.BizTalk.ExplorerOM.Fragmentation (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public enum Fragmentation
    {
        Yes = 0,
        No = 1,
        NotApplicable = 2
    }
}
