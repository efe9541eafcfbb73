using System;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings
{
    /// <summary>
    /// How long a user may go without a logon before a warning or an error.
    /// </summary>
    public class InactiveUserOptions
    {
        public bool Enabled { get; set; }
        public TimeSpan WarningTimeSpan { get; set; }
        public TimeSpan ErrorTimeSpan { get; set; }
        public TimeSpan HistoryTimeSpan { get; set; }

        public static InactiveUserOptions GetDefaults()
        {
            return new InactiveUserOptions
            {
                Enabled = true,
                WarningTimeSpan = TimeSpan.FromDays(30),
                ErrorTimeSpan = TimeSpan.FromDays(60),
                HistoryTimeSpan = TimeSpan.FromDays(14)
            };
        }
    }
}
