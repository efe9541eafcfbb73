using System;

namespace CYNOVIK.MonitorAgent.WMQ.Models.Settings
{
    /// <summary>
    /// The limit fields of the settings form (RemoteConfigJsonHelper.LimitSettings): the depth as a
    /// count and as a percentage of the queue's maximum, chosen by EvaluationType, and the age of the
    /// oldest message.
    /// </summary>
    public class QuotaTimeLimit
    {
        public EvaluationType EvaluationType { get; set; }
        public int WarningLimit { get; set; }
        public int ErrorLimit { get; set; }
        public int WarningQuota { get; set; }
        public int ErrorQuota { get; set; }
        public TimeSpan WarningTimeSpan { get; set; }
        public TimeSpan ErrorTimeSpan { get; set; }
    }
}
