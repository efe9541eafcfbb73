/*
 * Plain settable holder of machine-wide queuing settings: two quotas, three storage paths and four
 * on/off flags.
 */
namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models
{
    public class MsmqProperties
    {
        /// <summary>
        /// Declared as int, unlike the long byte sizes in MsmqDetail.
        /// </summary>
        public int machineQuota { get; set; }
        public int machineJournalQuota { get; set; }
        public string storeJournalPath { get; set; }
        public string storeLogPath { get; set; }
        public string storeXactLogPath { get; set; }
        public bool allowNonauthenticatedRpc { get; set; }
        public bool denyOldRemoteRead { get; set; }
        public bool hardened_MSMQ { get; set; }
        public bool mQS_DepClients { get; set; }
    }
}
