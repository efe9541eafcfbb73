// Stand-in for Microsoft.BizTalk.ExplorerOM.OrchestrationTrackingTypes (BizTalk Server's catalog object model, not served by any registry).
using System;

namespace Microsoft.BizTalk.ExplorerOM
{
    [Flags]
    public enum OrchestrationTrackingTypes
    {
        ServiceStartEnd = 1,
        MessageSendReceive = 2,
        OrchestrationEvents = 4,
        TrackPropertiesForIncomingMessages = 8,
        TrackPropertiesForOutgoingMessages = 16,
        InboundMessageBody = 32,
        OutboundMessageBody = 64
    }
}
