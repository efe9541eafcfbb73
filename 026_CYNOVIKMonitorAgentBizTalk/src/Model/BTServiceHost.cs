/*
 * Holds one BizTalk host instance record; IsRunning is nullable, so the running state can be left
 * unknown.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Model
{
    public class BTServiceHost
    {
        public int HostTracking { get; set; }
        public string ClusterName { get; set; }
        public string Server { get; set; }
        public string Host { get; set; }
        public bool? IsRunning { get; set; }
        public bool IsDisabled { get; set; }

    }
}
