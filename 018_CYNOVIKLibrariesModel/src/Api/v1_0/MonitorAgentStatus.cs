/*
 * Reports whether a monitor agent is alive and the time of its last ping.
 */
using System;

namespace CYNOVIK.Libraries.Model.Api.v1_0
{
    public class MonitorAgentStatus
    {
        public MonitorAgentStatus()
        {
            
        }
        public bool IsAlive { get; set; }
        /// <summary>
        /// A DateTime auto-property, so it reads DateTime.MinValue until a ping time is assigned.
        /// </summary>
        public DateTime LastPing { get; set; }

    }

}
