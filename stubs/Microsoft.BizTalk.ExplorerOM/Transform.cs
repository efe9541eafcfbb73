// Stand-in for Microsoft.BizTalk.ExplorerOM.Transform (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public class Transform
    {
        public string FullName { get; set; }
        public string Description { get; set; }
        public Schema SourceSchema { get; set; }
        public Schema TargetSchema { get; set; }
    }
}
