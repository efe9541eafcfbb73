using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A measured value of a log point, such as the number of events in it.
    /// </summary>
    [Serializable]
    public class Metric
    {
        #region Public Properties

        public int? MetricId { get; set; }

        public string Name { get; set; }

        public MetricDataTypes MetricDataType { get; set; }

        /// <summary>
        /// The intervals the metric is counted in.
        /// </summary>
        public MetricIntervalTypes MetricIntervalTypes { get; set; }

        /// <summary>
        /// One value per interval type and interval start.
        /// </summary>
        public Dictionary<KeyValuePair<MetricIntervalTypes, DateTime>, MetricValue> MetricValues { get; set; }

        #endregion
    }
}
