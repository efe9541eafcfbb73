// Stand-in for Microsoft.BizTalk.ExplorerOM.Host (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public class Host
    {
        public string Name { get; set; }
    }
}
