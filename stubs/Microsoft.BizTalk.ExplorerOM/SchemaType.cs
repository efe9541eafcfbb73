// Stand-in for Microsoft.BizTalk.ExplorerOM.SchemaType (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public enum SchemaType
    {
        Document = 1,
        Property = 2
    }
}
