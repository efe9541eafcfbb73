/*
 * Keeps a copy of network usage history as past-hour, past-day and past-week lists plus a
 * last-update time. A new instance starts with empty lists and DateTime.MinValue; the ValueMetrics
 * constructor builds each list from the matching window's GetData, casting every item to
 * NetworkUsageStatistic.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics
{
    public class NetworkMetricsInFile
    {
        public NetworkMetricsInFile()
        {
            LastUpdated = DateTime.MinValue;
            // The capacities presize the lists only and do not limit how many items they can hold.
            PastHour = new List<NetworkUsageStatistic>(61);
            PastDay = new List<NetworkUsageStatistic>(97);
            PastWeek = new List<NetworkUsageStatistic>(85);
        }

        public NetworkMetricsInFile(ValueMetrics networkMetrics) : this()
        {
            LastUpdated = networkMetrics.LastUpdated;
            // ToList creates a new list that replaces the one from this(), copied at the time of
            // construction.
            PastHour = networkMetrics.PastHour.GetData().Select(d => (NetworkUsageStatistic)d).ToList();
            PastDay = networkMetrics.PastDay.GetData().Select(d => (NetworkUsageStatistic)d).ToList();
            PastWeek = networkMetrics.PastWeek.GetData().Select(d => (NetworkUsageStatistic)d).ToList();
        }
        public DateTime LastUpdated { get; set; }
        public List<NetworkUsageStatistic> PastDay { get; set; }

        public List<NetworkUsageStatistic> PastHour { get; set; }

        public List<NetworkUsageStatistic> PastWeek { get; set; }
    }
}
