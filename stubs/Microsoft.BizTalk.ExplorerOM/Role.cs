// Stand-in for Microsoft.BizTalk.ExplorerOM.Role (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public class Role
    {
        public string Name { get; set; }
        public string ServiceLinkType { get; set; }
    }
}
