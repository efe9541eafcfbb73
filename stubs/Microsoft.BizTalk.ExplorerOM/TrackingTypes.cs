// Stand-in for Microsoft.BizTalk.ExplorerOM.TrackingTypes (BizTalk Server's catalog object model, not served by any registry).
using System;

namespace Microsoft.BizTalk.ExplorerOM
{
    [Flags]
    public enum TrackingTypes
    {
        BeforeReceivePipeline = 1,
        AfterReceivePipeline = 2,
        BeforeSendPipeline = 4,
        AfterSendPipeline = 8,
        TrackPropertiesBeforeReceivePipeline = 16,
        TrackPropertiesAfterReceivePipeline = 32,
        TrackPropertiesBeforeSendPipeline = 64,
        TrackPropertiesAfterSendPipeline = 128
    }
}
