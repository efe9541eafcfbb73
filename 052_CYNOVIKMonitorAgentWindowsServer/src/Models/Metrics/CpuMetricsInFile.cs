/*
 * Keeps a copy of CPU usage history as three plain lists (past hour, day and week) plus the time
 * it was last updated. The parameterless constructor starts with empty lists and
 * DateTime.MinValue; the other constructor copies a ValueMetrics by reading each window's GetData
 * and casting every item to CpuUsageStatistic.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics
{
    public class CpuMetricsInFile
    {
        public CpuMetricsInFile()
        {
            LastUpdated = DateTime.MinValue;
            // The capacities only presize the lists and set no cap, since a List grows when more
            // items are added.
            PastHour = new List<CpuUsageStatistic>(61);
            PastDay = new List<CpuUsageStatistic>(97);
            PastWeek = new List<CpuUsageStatistic>(85);
        }

        public CpuMetricsInFile(ValueMetrics cpuMetrics) : this()
        {
           LastUpdated = cpuMetrics.LastUpdated;
           // ToList builds a new list that replaces the empty one from this(), so the lists are a
           // copy taken at construction.
           PastHour = cpuMetrics.PastHour.GetData().Select(d => (CpuUsageStatistic)d).ToList();
           PastDay = cpuMetrics.PastDay.GetData().Select(d => (CpuUsageStatistic)d).ToList();
           PastWeek = cpuMetrics.PastWeek.GetData().Select(d => (CpuUsageStatistic)d).ToList();
        }
        public DateTime LastUpdated { get; set; }
        public List<CpuUsageStatistic> PastDay { get; set; }

        public List<CpuUsageStatistic> PastHour { get; set; }

        public List<CpuUsageStatistic> PastWeek { get; set; }
    }
}
