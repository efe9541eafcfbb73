// Stand-in for Microsoft.BizTalk.ExplorerOM.Schema (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public class Schema
    {
        public string FullName { get; set; }
        public string Description { get; set; }
        public string TargetNameSpace { get; set; }
        public string RootName { get; set; }
        public SchemaType Type { get; set; }
        public string XmlContent { get; set; }
    }
}
