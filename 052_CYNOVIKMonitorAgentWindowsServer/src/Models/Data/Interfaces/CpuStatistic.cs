/*
 * Base for CPU statistics, holding the time each sample was logged.
 */
using System;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces
{
    public abstract class CpuStatistic : IStatistic
    {
        public DateTime LogDateTime { get; set; }
    }
}
