/*
 * Adds an on/off switch and a duration to a usage limit.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class CpuUsageLimit : Limit
    {
        public bool Enabled { get; set; }

        public int Duration { get; set; }
    }
}
