/*
 * Holds fixed label strings for a BizTalk monitor's categories. There are base names for artifact
 * kinds (ports, orchestrations, host instances) and for instance states. There are also composite
 * names that join a state, a separator and an artifact kind. Every member is a public const, so
 * the values are fixed when the code is compiled.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public static class BizTalkCategoryName
    {
        /// <summary>
        /// Separator between the state and the artifact kind in every composite name below;
        /// changing it changes all fifteen composite values.
        /// </summary>
        private const string SPLIT = " - ";

        public const string SENDPORT = "Send Port";
        public const string SENDPORTGROUP = "Send Port Group";
        public const string ORCHESTRATION = "Orchestration";

        public const string RECEIVELOCATION = "Receive Location";

        public const string HOSTINSTANCE = "Host Instance";

        /// <summary>
        /// Instance-state labels; the ones other than dehydrated also serve as the left half of the
        /// composite names.
        /// </summary>
        public const string SUSPENDED_INSTANCES_RESUMABLE = "Suspended instance(s) (resumable)";
        public const string SUSPENDED_INSTANCES_NOT_RESUMABLE = "Suspended instance(s) (not resumable)";
        public const string DEHYDRATED_ORCHESTRATION_INSTANCES = "Dehydrated orchestration instance(s)";
        public const string ACTIVE_INSTANCES = "Active instance(s)";
        public const string SCHEDULED_INSTANCES = "Scheduled instance(s)";
        public const string READYTORUN_INSTANCES = "Ready to run instance(s)";

        public const string RECEIVEPORT = "Receive Port";
        public const string HEALTHCHECK = "Health Check";
        public const string TRACKING = "Tracking";
        public const string PIPELINE = "Pipeline";

        /// <summary>
        /// Traced: SUSPENDED_INSTANCES_RESUMABLE + SPLIT + RECEIVEPORT gives "Suspended instance(s)
        /// (resumable) - Receive Port". Because every operand is const, C# folds the concatenation
        /// at compile time, and code referencing these values keeps them embedded until it is
        /// recompiled.
        /// </summary>
        public const string RECEIVEPORT_SUSPENDED_INSTANCES_RESUMABLE = SUSPENDED_INSTANCES_RESUMABLE + SPLIT + RECEIVEPORT;
        public const string RECEIVEPORT_SUSPENDED_INSTANCES_NOT_RESUMABLE = SUSPENDED_INSTANCES_NOT_RESUMABLE + SPLIT + RECEIVEPORT;
        public const string RECEIVEPORT_SCHEDULEDINSTANCES = SCHEDULED_INSTANCES + SPLIT + RECEIVEPORT;
        public const string RECEIVEPORT_ACTIVEINSTANCES = ACTIVE_INSTANCES + SPLIT + RECEIVEPORT;
        public const string RECEIVEPORT_READYTORUN = READYTORUN_INSTANCES + SPLIT + RECEIVEPORT;

        /// <summary>
        /// Same five states as the receive-port group, paired with the send-port label, e.g. "Ready
        /// to run instance(s) - Send Port".
        /// </summary>
        public const string SENDPORT_SUSPENDED_INSTANCES_RESUMABLE = SUSPENDED_INSTANCES_RESUMABLE + SPLIT + SENDPORT;
        public const string SENDPORT_SUSPENDED_INSTANCES_NOT_RESUMABLE = SUSPENDED_INSTANCES_NOT_RESUMABLE + SPLIT + SENDPORT;
        public const string SENDPORT_SCHEDULEDINSTANCES = SCHEDULED_INSTANCES + SPLIT + SENDPORT;
        public const string SENDPORT_ACTIVEINSTANCES = ACTIVE_INSTANCES + SPLIT + SENDPORT;
        public const string SENDPORT_READYTORUN = READYTORUN_INSTANCES + SPLIT + SENDPORT;

        /// <summary>
        /// Orchestration composites follow the same state-first pattern, e.g. "Active instance(s) -
        /// Orchestration".
        /// </summary>
        public const string ORCHESTRATION_SUSPENDED_INSTANCES_RESUMABLE = SUSPENDED_INSTANCES_RESUMABLE + SPLIT + ORCHESTRATION;
        public const string ORCHESTRATION_SUSPENDED_INSTANCES_NOT_RESUMABLE = SUSPENDED_INSTANCES_NOT_RESUMABLE + SPLIT + ORCHESTRATION;
        public const string ORCHESTRATION_SCHEDULED_INSTANCES = SCHEDULED_INSTANCES + SPLIT + ORCHESTRATION;
        public const string ORCHESTRATION_ACTIVE_INSTANCES = ACTIVE_INSTANCES + SPLIT + ORCHESTRATION;
        public const string ORCHESTRATION_READYTORUN_INSTANCES = READYTORUN_INSTANCES + SPLIT + ORCHESTRATION;
    }
}
