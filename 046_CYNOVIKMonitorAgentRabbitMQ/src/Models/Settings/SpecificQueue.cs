namespace CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings
{
    /// <summary>
    /// Limits for one named queue, used instead of the broker's QueueQuota.
    /// </summary>
    public class SpecificQueue : QuotaTimeLimit
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
