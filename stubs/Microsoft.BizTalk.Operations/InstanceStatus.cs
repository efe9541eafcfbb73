// Stand-in for Microsoft.BizTalk.Operations.InstanceStatus (BizTalk Server's operations API, not served by any registry).
using System;

namespace Microsoft.BizTalk.Operations
{
    [Flags]
    public enum InstanceStatus
    {
        None = 0,
        ReadyToRun = 1,
        Active = 2,
        SuspendedResumable = 4,
        Dehydrated = 8,
        Completed = 16,
        Suspended = 32,
        InBreakpoint = 64
    }
}
