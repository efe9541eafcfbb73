namespace CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings
{
    /// <summary>
    /// Limits in MB (Fixed) or in percent (Percent, the Quota fields), chosen by EvaluationType.
    /// </summary>
    public class FreeLimit
    {
        public EvaluationType EvaluationType { get; set; }
        public int WarningLimit { get; set; }
        public int ErrorLimit { get; set; }
        public int WarningQuota { get; set; }
        public int ErrorQuota { get; set; }
    }
}
