/*
 * Describes one queue on a server. Setters are internal, so code outside this assembly can read
 * these values but not set them.
 */
using System;

namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models
{
    public class MsmqDetail
    {
        public Exception Exception { get; internal set; }
        public DateTime? MinTimestamp { get; internal set; }
        public MsmqType MsmqQueueType { get; internal set; }
        public string Name { get; internal set; }
        public string Path { get; internal set; }
        /// <summary>
        /// Nullable, so a depth or timestamp can be left null, which is distinct from zero.
        /// </summary>
        public int? QueueDepth { get; internal set; }
        public string Server { get; internal set; }
        public bool Enabled { get; internal set; }
        public long MaxSizeInBytes { get; internal set; }
        public long MaxJournalSizeInBytes { get; internal set; }

        /// <summary>
        /// Kept apart from Exception, so a quota failure is recorded separately.
        /// </summary>
        public Exception ExceptionQuota { get; internal set; }
    }
}
