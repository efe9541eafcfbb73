namespace CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings
{
    /// <summary>
    /// Time and depth limits plus the fill-level quotas in percent, and how they are evaluated.
    /// </summary>
    public class QuotaTimeLimit : TimeLimit
    {
        public EvaluationType EvaluationType { get; set; }

        public int WarningQuota { get; set; }

        public int ErrorQuota { get; set; }
    }
}
