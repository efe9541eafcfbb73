/*
 * Scheduled-task settings: an Enabled switch, an integer polling interval and two include flags,
 * added to the warning and error TimeSpans inherited from Time.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class WindowsScheduledTaskOptions : Time
    {
        public bool Enabled { get; set; }
        public int PollingInterval { get; set; }
        public bool IncludeDisabled { get; set; }
        public bool IncludeMicrosoftWindows { get; set; }
    }
}
