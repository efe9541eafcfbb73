using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings
{
    /// <summary>
    /// One broker, read over its management HTTP API at APIUri with Username and Password.
    /// </summary>
    public class QueueManager
    {
        public string Name { get; set; }
        public string APIUri { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public QuotaTimeLimit QueueQuota { get; set; }
        public FreeLimit FreeDisk { get; set; }
        public FreeLimit FreeMemory { get; set; }
        public List<SpecificQueue> SpecificQueues { get; set; }
        public List<SpecificFreeDisk> SpecificFreeDisk { get; set; }
        public List<SpecificFreeMemory> SpecificFreeMemory { get; set; }
        public List<ExcludeFilter> ExcludeFilters { get; set; }
    }
}
