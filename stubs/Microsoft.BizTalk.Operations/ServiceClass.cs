// Stand-in for Microsoft.BizTalk.Operations.ServiceClass (BizTalk Server's operations API, not served by any registry).
using System;

namespace Microsoft.BizTalk.Operations
{
    [Flags]
    public enum ServiceClass
    {
        None = 0,
        Orchestration = 1,
        Tracking = 2,
        Messaging = 4,
        MSMQT = 8,
        Other = 16,
        IsolatedAdapter = 32,
        RoutingFailure = 64,
        CachingService = 128,

        // The messaging engine's end point manager runs the messaging instances.
        Endpoint = Messaging
    }
}
