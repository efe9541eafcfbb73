// Stand-in for Microsoft.BizTalk.ExplorerOM.ProtocolType (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public class ProtocolType
    {
        public string Name { get; set; }
    }
}
