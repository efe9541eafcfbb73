/*
 * Keeps a copy of disk usage history as past-hour, past-day and past-week lists plus a last-update
 * time. A new instance starts with empty lists and DateTime.MinValue; the ValueMetrics constructor
 * fills each list from the matching window's GetData, casting every item to DiskUsageStatistic.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics
{
    public class DiskMetricsInFile
    {
        public DiskMetricsInFile()
        {
            LastUpdated = DateTime.MinValue;
            PastHour = new List<DiskUsageStatistic>(61);
            PastDay = new List<DiskUsageStatistic>(97);
            PastWeek = new List<DiskUsageStatistic>(85);
        }

        public DiskMetricsInFile(ValueMetrics diskMetrics) : this()
        {
            LastUpdated = diskMetrics.LastUpdated;
            // ToList replaces the presized list from this() with a new list taken at construction,
            // so later changes to the source window do not show here.
            PastHour = diskMetrics.PastHour.GetData().Select(d => (DiskUsageStatistic)d).ToList();
            PastDay = diskMetrics.PastDay.GetData().Select(d => (DiskUsageStatistic)d).ToList();
            PastWeek = diskMetrics.PastWeek.GetData().Select(d => (DiskUsageStatistic)d).ToList();
        }
        public DateTime LastUpdated { get; set; }
        public List<DiskUsageStatistic> PastDay { get; set; }

        public List<DiskUsageStatistic> PastHour { get; set; }

        public List<DiskUsageStatistic> PastWeek { get; set; }
    }
}
