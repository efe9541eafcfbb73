using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WMQ.Models.Settings
{
    /// <summary>
    /// One queue manager of the settings form (RemoteConfigJsonHelper): how to connect to it and the
    /// default limits of its queues.
    /// </summary>
    public class QueueManager : QuotaTimeLimit
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public string Manager { get; set; }
        public int Port { get; set; }
        public string Channel { get; set; }
        public bool AuthenticationEnabled { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool FilterSystemEnabled { get; set; }
        public List<SpecificQueue> SpecificQueues { get; set; }
        public List<ExcludeFilter> ExcludeFilters { get; set; }
    }
}
