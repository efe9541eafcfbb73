/*
 * Supplies fixed integer codes for BizTalk monitoring categories. Each member is a getter that
 * returns a constant, so callers cannot reassign it, but it also cannot serve as a switch case
 * label. BizTalkService.GetCategory pairs a main instance-state code with a service type code
 * (SendPort 1, Orchestration 4, ReceivePort 20) and returns the combined codes in the 21–45
 * ranges.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public static class BizTalkCategories
    {
        /// <summary>
        /// The main states are SuspendedInstanceResumable 6, SuspendedInstanceNotResumable 7,
        /// Scheduled 8, Active 10 and ReadyToRun 11. Dehydrated (9) has no combined per-service
        /// code.
        /// </summary>
        public static int SendPort { get { return 1;  } }
        public static int SendPortGroup { get { return 2; } }
        public static int ReceiveLocation { get { return 3; } }
        public static int Orchestration { get { return 4; } }
        public static int HostInstance { get { return 5; } }
        public static int SuspendedInstanceResumable { get { return 6; } }
        public static int SuspendedInstanceNotResumable { get { return 7; } }
        public static int Scheduled { get { return 8; } }
        public static int Dehydrated { get { return 9; } }
        public static int Active { get { return 10; } }
        public static int ReadyToRun { get { return 11; } }

        public static int Pipeline { get { return 12; } }

        /// <summary>
        /// ReceivePort is 20 and sits outside the 1–12 run. BizTalkService.Type compares against
        /// this value.
        /// </summary>
        public static int ReceivePort { get { return 20; } }

        /// <summary>
        /// Within each per-service block, the last digit follows the order Resumable, NotResumable,
        /// Active, Scheduled, ReadyToRun. This differs from the order of the main codes, where
        /// Scheduled 8 comes before Active 10.
        /// </summary>
        public static int ReceivePort_SuspendedInstanceResumable { get { return 21; } }
        public static int ReceivePort_SuspendedInstanceNotResumable { get { return 22; } }
        public static int ReceivePort_Active { get { return 23; } }
        public static int ReceivePort_Scheduled { get { return 24; } }
        public static int ReceivePort_ReadyToRun { get { return 25; } }

        public static int SendPort_SuspendedInstanceResumable { get { return 31; } }
        public static int SendPort_SuspendedInstanceNotResumable { get { return 32; } }
        public static int SendPort_Active { get { return 33; } }
        public static int SendPort_Scheduled { get { return 34; } }
        public static int SendPort_ReadyToRun { get { return 35; } }

        public static int Orchestration_SuspendedInstanceResumable { get { return 41; } }
        public static int Orchestration_SuspendedInstanceNotResumable { get { return 42; } }
        public static int Orchestration_Active { get { return 43; } }
        public static int Orchestration_Scheduled { get { return 44; } }
        public static int Orchestration_ReadyToRun { get { return 45; } }

        /// <summary>
        /// HealthCheck and Tracking come directly after 45, so no free number follows the
        /// orchestration block.
        /// </summary>
        public static int HealthCheck { get { return 46; } }
        public static int Tracking { get { return 47; } }
    }
}
