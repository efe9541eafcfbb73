/*
 * Plain data holder for one queued message, including a flag that marks it as a dead-letter
 * message.
 */
using System;

namespace CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Data
{
    public class QueueMessage
    {
        public string MessageId { get; set; }
        public DateTime Timestamp { get; set; }
        public double Size { get; set; }
        public string Label { get; set; }
        public string Body { get; set; }
        public bool IsDeadLetterMessage { get; set; }
    }
}
