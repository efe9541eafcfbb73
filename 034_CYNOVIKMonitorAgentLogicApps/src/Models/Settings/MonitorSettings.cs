/*
 * Per-subscription flag that the monitor work item filters on.
 */
namespace CYNOVIK.MonitorAgent.LogicApps.Models.Settings
{
    public class MonitorSettings
    {
        public bool Enabled { get; set; }
        
    }
}
