// Stands in for the IBM MQ classes for .NET (IBM.WMQ), which neither Debian nor the package registry serves.
// Queue managers and their queues are kept in a folder on this machine (see MQQueueManager.cs).
namespace IBM.WMQ
{
    /// <summary>
    /// Process-wide client defaults.
    /// </summary>
    public static class MQEnvironment
    {
        public static string Channel { get; set; }
        public static string Hostname { get; set; }
        public static int Port { get; set; }
        public static int SharingConversations { get; set; }
    }
}
