/*
 * Holds a CPU reading and its timestamped statistic form; the copying constructor stamps the
 * current UTC time and turns the integer Usage into a double.
 */
using System;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Data
{
    public class CpuUsage
    {
        public string Name { get; set; }
        public int Usage { get; set; }
    }

    public class CpuUsageStatistic : CpuStatistic 
    {
        public CpuUsageStatistic() { }

        public CpuUsageStatistic(CpuUsage cpuUsage) 
        {
            LogDateTime = DateTime.UtcNow;
            Usage = cpuUsage.Usage;
        }

        public double Usage { get; set; }
    }
}
