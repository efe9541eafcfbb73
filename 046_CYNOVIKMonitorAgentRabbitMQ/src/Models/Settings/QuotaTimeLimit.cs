using System;

namespace CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings
{
    /// <summary>
    /// Queue limits: depth as a count (Limit) or as a percent of the queue's max length (Quota),
    /// and the age of the oldest message.
    /// </summary>
    public class QuotaTimeLimit : FreeLimit
    {
        public TimeSpan WarningTimeSpan { get; set; }
        public TimeSpan ErrorTimeSpan { get; set; }
    }
}
