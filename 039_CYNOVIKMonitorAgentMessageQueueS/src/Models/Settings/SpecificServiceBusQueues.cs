using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;

namespace CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Models.Settings
{
    /// <summary>
    /// Thresholds for one queue of one namespace, used instead of the Service Bus defaults.
    /// </summary>
    public class SpecificServiceBusQueues : QuotaTimeLimit
    {
        public string QueueName { get; set; }

        public string ServiceBusName { get; set; }

        public string Description { get; set; }
    }
}
