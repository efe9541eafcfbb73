/*
 * Keeps a copy of memory usage history as three lists for the past hour, day and week plus a
 * last-update time. The parameterless constructor leaves the lists empty and the time at
 * DateTime.MinValue; the ValueMetrics constructor reads each window's GetData and casts every item
 * to MemoryUsageStatistic.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics
{
    public class MemoryMetricsInFile
    {
        public MemoryMetricsInFile()
        {
            LastUpdated = DateTime.MinValue;
            // These capacities only presize the lists, so adding more items than this still works.
            PastHour = new List<MemoryUsageStatistic>(61);
            PastDay = new List<MemoryUsageStatistic>(97);
            PastWeek = new List<MemoryUsageStatistic>(85);
        }

        public MemoryMetricsInFile(ValueMetrics memoryMetrics) : this()
        {
            LastUpdated = memoryMetrics.LastUpdated;
            // The presized list from this() is dropped here in favour of a new list built by
            // ToList at construction time.
            PastHour = memoryMetrics.PastHour.GetData().Select(d => (MemoryUsageStatistic)d).ToList();
            PastDay = memoryMetrics.PastDay.GetData().Select(d => (MemoryUsageStatistic)d).ToList();
            PastWeek = memoryMetrics.PastWeek.GetData().Select(d => (MemoryUsageStatistic)d).ToList();
        }
        public DateTime LastUpdated { get; set; }
        public List<MemoryUsageStatistic> PastDay { get; set; }

        public List<MemoryUsageStatistic> PastHour { get; set; }

        public List<MemoryUsageStatistic> PastWeek { get; set; }
    }
}
