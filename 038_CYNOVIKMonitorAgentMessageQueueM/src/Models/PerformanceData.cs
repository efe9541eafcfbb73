/*
 * Pairs a name with byte counts for a queue and its journal.
 */
namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models
{
    public class PerformanceData
    {
        public string Name { get; set; }
        public long BytesinQueue { get; set; }
        public long BytesinJournalQueue { get; set; }
    }
}
