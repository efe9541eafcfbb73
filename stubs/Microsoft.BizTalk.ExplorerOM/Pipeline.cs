// Stand-in for Microsoft.BizTalk.ExplorerOM.Pipeline (BizTalk Server's catalog object model, not served by any registry).
using System;

namespace Microsoft.BizTalk.ExplorerOM
{
    public class Pipeline
    {
        public Guid Id { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public PipelineType Type { get; set; }
        public PipelineTrackingTypes Tracking { get; set; }
        public BtsAssembly BtsAssembly { get; set; }
    }
}
