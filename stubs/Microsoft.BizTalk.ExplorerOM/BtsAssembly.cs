// Stand-in for Microsoft.BizTalk.ExplorerOM.BtsAssembly (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public class BtsAssembly
    {
        public string Name { get; set; }
        public string Version { get; set; }

        /// <summary>The application the assembly is deployed in, by name.</summary>
        public string ApplicationName { get; set; }
    }
}
