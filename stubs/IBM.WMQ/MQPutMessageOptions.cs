// Stands in for the IBM MQ classes for .NET (IBM.WMQ), which neither Debian nor the package registry serves.
// Queue managers and their queues are kept in a folder on this machine (see MQQueueManager.cs).
namespace IBM.WMQ
{
    public class MQPutMessageOptions
    {
        public int Options { get; set; }
    }
}
