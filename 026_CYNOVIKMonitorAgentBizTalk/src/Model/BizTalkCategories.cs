/*
 * Gives each BizTalk artifact kind and instance state a fixed integer id from 1 to 11, exposed as
 * read-only static properties.
 */
#region


#endregion

namespace CYNOVIK.MonitorAgent.BizTalk.Model
{
    public static class BizTalkCategories
    {

        /// <summary>
        /// The ids are distinct and run from 1 through 11 with no gaps, so keep them unique when
        /// adding a category.
        /// </summary>
        public static int SendPort { get { return 1; } }

        public static int SendPortGroup
        {
            get { return 2; }
        }

        public static int ReceiveLocation
        {
            get { return 3; }
        }
        public static int Orchestration { get { return 4; } }
        public static int SuspendedInstanceResumable { get { return 5; } }
        public static int HostInstance { get { return 6; } }
        public static int SuspendedNotResumable { get { return 7; } }
        public static int Scheduled { get { return 8; } }
        public static int Dehydrated { get { return 9; } }
        public static int Active { get { return 10; } }
        public static int ReadyToRun { get { return 11; } }
    }
}
