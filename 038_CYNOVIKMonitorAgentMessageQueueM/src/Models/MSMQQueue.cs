/*
 * Holds a queue's path and two flags, visible only inside this assembly.
 */
namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models
{
    internal class MSMQQueue
    {
        internal bool IsTransactional { get; set; }
        internal string QueuePath { get; set; }
        internal bool IsSystemQueue { get; set; }
    }
}
