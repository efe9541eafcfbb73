/*
 * Fixed integer codes for monitor connection errors, exposed as read-only properties;
 * agent-unavailable is 0, the int default.
 */
namespace CYNOVIK.Libraries.Model.Log
{
    public static class MonitorConnectionErrorCode
    {
        public static int ResourceDuplicates { get { return -1; } }
        public static int MonitorAgentNotAvailable { get { return 0; } }
        public static int ResourceDeleted { get { return 1; } }
    }
}
