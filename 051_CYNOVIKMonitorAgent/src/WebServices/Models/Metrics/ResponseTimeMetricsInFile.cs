/*
 * Holds the response-time history for one endpoint: a last-updated time plus hour, day and week
 * series of statistics, either empty or copied from a live ValueMetrics object.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models.Metrics
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using CYNOVIK.MonitorAgent.WebServices.Models.Data;

    public class ResponseTimeMetricsInFile
    {
        public ResponseTimeMetricsInFile()
        {
            this.LastUpdated = DateTime.MinValue;
            // The capacities only reserve room: the lists start empty, and LastUpdated stays at
            // DateTime.MinValue until data is filled in.
            this.PastHour = new List<ResponseTimeStatistic>(61);
            this.PastDay = new List<ResponseTimeStatistic>(97);
            this.PastWeek = new List<ResponseTimeStatistic>(12 * 7 + 1);
        }

        public ResponseTimeMetricsInFile(ValueMetrics responseTimeMetrics)
        {
            this.LastUpdated = DateTime.MinValue;
            this.PastHour = new List<ResponseTimeStatistic>(61);
            this.PastDay = new List<ResponseTimeStatistic>(97);
            this.PastWeek = new List<ResponseTimeStatistic>(12 * 7 + 1);

            // The values copied from responseTimeMetrics replace the defaults set above, so the
            // reserved capacities are thrown away; a null argument throws here.
            LastUpdated = responseTimeMetrics.LastUpdated;
            // Each window's GetData items are cast one by one into a new list, so later changes to
            // these lists leave the source's lists untouched.
            PastHour = responseTimeMetrics.PastHour.GetData().Select(d => (ResponseTimeStatistic)d).ToList();
            PastDay = responseTimeMetrics.PastDay.GetData().Select(d => (ResponseTimeStatistic)d).ToList();
            PastWeek = responseTimeMetrics.PastWeek.GetData().Select(d => (ResponseTimeStatistic)d).ToList();
        }

        public DateTime LastUpdated { get; set; }

        public List<ResponseTimeStatistic> PastDay { get; set; }

        public List<ResponseTimeStatistic> PastHour { get; set; }

        public List<ResponseTimeStatistic> PastWeek { get; set; }
    }
}
