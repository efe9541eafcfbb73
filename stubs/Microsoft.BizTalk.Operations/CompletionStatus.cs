// Stand-in for Microsoft.BizTalk.Operations.CompletionStatus (BizTalk Server's operations API, not served by any registry).
namespace Microsoft.BizTalk.Operations
{
    public enum CompletionStatus
    {
        Succeeded = 0,
        Failed = 1
    }
}
