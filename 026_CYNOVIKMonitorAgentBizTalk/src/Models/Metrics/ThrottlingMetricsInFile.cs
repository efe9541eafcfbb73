using CYNOVIK.MonitorAgent.BizTalk.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.BizTalk.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Metrics
{
    /// <summary>
    /// Saved copy of one throttling metric over three windows; LastUpdated of MinValue means never
    /// updated.
    /// </summary>
    public class ThrottlingMetricsInFile
    {
        public ThrottlingMetricsInFile()
        {
            LastUpdated = DateTime.MinValue;
            // Capacities 61, 97 and 85 only preallocate space; they do not cap the lists.
            PastHour = new List<ThrottlingStatistic>(61);
            PastDay = new List<ThrottlingStatistic>(97);
            PastWeek = new List<ThrottlingStatistic>(85);
        }

        /// <summary>
        /// The defaults set first are replaced at once by the copied values; throws if
        /// throttlingMetrics is null.
        /// </summary>
        public ThrottlingMetricsInFile(ValueMetrics throttlingMetrics)
        {
            LastUpdated = DateTime.MinValue;
            PastHour = new List<ThrottlingStatistic>(61);
            PastDay = new List<ThrottlingStatistic>(97);
            PastWeek = new List<ThrottlingStatistic>(85);

            LastUpdated = throttlingMetrics.LastUpdated;
            // The cast throws if any stored statistic is not a ThrottlingStatistic.
            PastHour = throttlingMetrics.PastHour.GetData().Select(d => (ThrottlingStatistic)d).ToList();
            PastDay = throttlingMetrics.PastDay.GetData().Select(d => (ThrottlingStatistic)d).ToList();
            PastWeek = throttlingMetrics.PastWeek.GetData().Select(d => (ThrottlingStatistic)d).ToList();
        }

        /// <summary>
        /// Gets or sets the last updated.
        /// </summary>
        /// <value>
        /// The last updated.
        /// </value>
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Gets or sets the past day.
        /// </summary>
        /// <value>
        /// The past day.
        /// </value>
        public List<ThrottlingStatistic> PastDay { get; set; }

        /// <summary>
        /// Gets or sets the past hour.
        /// </summary>
        /// <value>
        /// The past hour.
        /// </value>
        public List<ThrottlingStatistic> PastHour { get; set; }

        /// <summary>
        /// Gets or sets the past week.
        /// </summary>
        /// <value>
        /// The past week.
        /// </value>
        public List<ThrottlingStatistic> PastWeek { get; set; }
    }
}
