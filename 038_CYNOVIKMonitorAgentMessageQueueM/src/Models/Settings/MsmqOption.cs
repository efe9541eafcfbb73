/*
 * Configures one monitored connection: which queue kinds to list, which queues to exclude or add,
 * and whether it is active. It also carries the members inherited from QuotaTimeLimit.
 */
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;

namespace CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models.Settings
{
    public class MsmqOption : QuotaTimeLimit
    {
        public MsmqOption()
        {
            // Set in the constructor, so an option stays enabled unless something later sets
            // Enabled to false.
            Enabled = true;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public string ConnectionString { get; set; }
        public bool ListPrivateQueues { get; set; }
        public bool ListPublicQueues { get; set; }
        public bool ListSystemQueues { get; set; }
        /// <summary>
        /// The three lists start null, because nothing here creates them.
        /// </summary>
        public List<ExcludeName> ExcludedQueues { get; set; }
        public List<SpecificQueue> SpecificQueues { get; set; }
        public List<ExcludeFilter> ExcludeFilters { get; set; }
        public bool Enabled { get; set; }
    }
}
