/*
 * Holds fixed display labels for BizTalk artifact kinds, such as ports, orchestrations, receive
 * locations and host instances, and for message box instance states.
 */
namespace CYNOVIK.MonitorAgent.BizTalk
{
    public static class BizTalkCategoryName
    {
        public const string SENDPORT = "Send Port";
        public const string SENDPORTGROUP = "Send Port Group";

        public const string ORCHESTRATION = "Orchestration";

        public const string RECEIVELOCATION = "Receive Location";
        public const string HOSTINSTANCE = "Host Instance";

        /// <summary>
        /// The instance-state labels use "(s)" so that one string reads correctly for a single
        /// instance or for many.
        /// </summary>
        public const string SUSPENDEDRESUMABLE = "Suspended instance(s) (resumable)";
        public const string SUSPENDEDNOTRESUMABLE = "Suspended instance(s) (not resumable)";
        public const string DEHYDRATEDORCHESTRATIONINSTANCES = "Dehydrated orchestration instance(s)";
        public const string ACTIVEINSTANCES = "Active instance(s)";
        public const string SCHEDULEDINSTANCES = "Scheduled instance(s)";
        public const string READYTORUN = "Ready to run instance(s)";
    }
}
