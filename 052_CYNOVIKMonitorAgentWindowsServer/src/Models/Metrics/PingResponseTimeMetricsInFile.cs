/*
 * Keeps a copy of ping response-time history as three lists for the past hour, day and week plus a
 * last-update time. The parameterless constructor leaves the lists empty and the time at
 * DateTime.MinValue; the ValueMetrics constructor copies each window's GetData, casting every item
 * to PingResponseTimeStatistic.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics
{
    public class PingResponseTimeMetricsInFile
    {
        public PingResponseTimeMetricsInFile()
        {
            LastUpdated = DateTime.MinValue;
            // These capacities presize the lists and place no upper bound on their length.
            PastHour = new List<PingResponseTimeStatistic>(61);
            PastDay = new List<PingResponseTimeStatistic>(97);
            PastWeek = new List<PingResponseTimeStatistic>(85);
        }

        public PingResponseTimeMetricsInFile(ValueMetrics pingMetrics) : this()
        {
            LastUpdated = pingMetrics.LastUpdated;
            // ToList takes a copy at construction that replaces the empty list created by this().
            PastHour = pingMetrics.PastHour.GetData().Select(d => (PingResponseTimeStatistic)d).ToList();
            PastDay = pingMetrics.PastDay.GetData().Select(d => (PingResponseTimeStatistic)d).ToList();
            PastWeek = pingMetrics.PastWeek.GetData().Select(d => (PingResponseTimeStatistic)d).ToList();
        }
        public DateTime LastUpdated { get; set; }
        public List<PingResponseTimeStatistic> PastDay { get; set; }

        public List<PingResponseTimeStatistic> PastHour { get; set; }

        public List<PingResponseTimeStatistic> PastWeek { get; set; }
    }
}
