/*
 * Holds free and total memory, plus a timestamped statistic copied from them. The copying
 * constructor stamps the current UTC time and transfers both values unchanged, while the
 * parameterless one leaves LogDateTime at its default.
 */
using System;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Data
{
    public class MemoryUsageStatistic : MemoryStatistic
    {
        public MemoryUsageStatistic() { }

        public MemoryUsageStatistic(MemoryUsage memoryUsage) 
        {
            LogDateTime = DateTime.UtcNow;
            FreeMemory = memoryUsage.FreeMemory;
            TotalMemory = memoryUsage.TotalMemory;
        }

        public double TotalMemory { get; set; }
        public double FreeMemory { get; set; }
    }

    public class MemoryUsage 
    {
        public double FreeMemory { get; set; }
        public double TotalMemory { get; set; }
    }
}
