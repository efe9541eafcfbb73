/*
 * Holds the Name and Address of a ping target, together with everything inherited from
 * CpuUsageLimit.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class PingOptions : CpuUsageLimit
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }
}
