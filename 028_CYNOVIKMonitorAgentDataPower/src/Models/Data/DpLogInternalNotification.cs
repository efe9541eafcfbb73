using System;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// An internal notification (a trap about the appliance itself, with no object).
    /// </summary>
    public class DpLogInternalNotification
    {
        public Guid DataPowerId { get; set; }
        public DpNotificationType Type { get; set; }
        public DpNotificationSeverity Severity { get; set; }
        public DateTime LogDateTime { get; set; }
        public string TransId { get; set; }
        public string Text { get; set; }
        public string Domain { get; set; }
        public string EventCode { get; set; }
    }
}
