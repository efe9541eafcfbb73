namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    /// <summary>
    /// BizTalk Host
    /// </summary>
    public class BTServiceHost
    {
        /// <summary>
        /// Tracking node
        /// </summary>
        public int HostTracking { get; set; }
        /// <summary>
        /// Name of BizTalk Cluster
        /// </summary>
        public string ClusterName { get; set; }
        /// <summary>
        /// Name of BizTalk Server
        /// </summary>
        public string Server { get; set; }
        /// <summary>
        /// Name of BizTalk Host
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        /// Indicating whether the Host is running or not
        /// </summary>
        public bool? IsRunning { get; set; }
        /// <summary>
        /// Indicating whether the Host is disabled or not
        /// </summary>
        public bool IsDisabled { get; set; }
    }
}
