/*
 * Base for ping statistics, holding the time each sample was logged.
 */
using System;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces
{
    public abstract class PingStatistic : IStatistic 
    {
        public DateTime LogDateTime { get; set; }
    }
}
