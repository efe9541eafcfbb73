using System;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// A notification (trap) the appliance sent, as the LogNotifications table keeps it.
    /// </summary>
    public class DpLogNotification
    {
        public long? LogNotificationId { get; set; }
        public Guid DataPowerId { get; set; }
        public DpNotificationType Type { get; set; }
        public DpNotificationSeverity Severity { get; set; }
        public DateTime LogDateTime { get; set; }
        public string Object { get; set; }
        public string ObjectName { get; set; }
        public string TransId { get; set; }
        public string Text { get; set; }
        public string Domain { get; set; }
        public string EventCode { get; set; }
    }
}
