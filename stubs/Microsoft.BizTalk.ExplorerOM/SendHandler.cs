// Stand-in for Microsoft.BizTalk.ExplorerOM.SendHandler (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public class SendHandler
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }
}
