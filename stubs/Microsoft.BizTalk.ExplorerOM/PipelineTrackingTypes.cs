// Stand-in for Microsoft.BizTalk.ExplorerOM.PipelineTrackingTypes (BizTalk Server's catalog object model, not served by any registry).
using System;

namespace Microsoft.BizTalk.ExplorerOM
{
    [Flags]
    public enum PipelineTrackingTypes
    {
        ServiceStartEnd = 1,
        MessageSendReceive = 2,
        PipelineEvents = 4,
        InboundMessageBody = 8,
        OutboundMessageBody = 16
    }
}
