using System;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Settings
{
    /// <summary>
    /// A notification rule's name and thresholds: more than WarningLimit (ErrorLimit) matching
    /// notifications within WarningTimeSpan (ErrorTimeSpan) is a warning (error), told with the
    /// log text when one is set.
    /// </summary>
    public partial class DataPowerNotificationRule
    {
        public string DisplayName { get; set; }
        public int WarningLimit { get; set; }
        public int ErrorLimit { get; set; }
        public TimeSpan WarningTimeSpan { get; set; }
        public TimeSpan ErrorTimeSpan { get; set; }
        public string WarningLogText { get; set; }
        public string ErrorLogText { get; set; }
    }
}
