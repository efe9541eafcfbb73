/*
 * Per-subscription switches for event syncing: enable flag, log API address, agent id.
 */
namespace CYNOVIK.MonitorAgent.LogicApps.Models.Settings
{
    public class LogSettings
    {
        public bool Enabled { get; set; }
        public string LogAPI { get; set; }
        public int LogAgentId { get; set; }
    }
}
