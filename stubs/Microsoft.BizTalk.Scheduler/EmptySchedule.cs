// Stand-in for Microsoft.BizTalk.Scheduler.EmptySchedule (BizTalk Server, not served by any registry);
// the BizTalk agent only names the type to find its assembly's version.
namespace Microsoft.BizTalk.Scheduler
{
    public class EmptySchedule
    {
    }
}
