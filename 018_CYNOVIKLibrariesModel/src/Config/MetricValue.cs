using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The value of a metric in one interval.
    /// </summary>
    [Serializable]
    public class MetricValue
    {
        #region Public Properties

        public MetricIntervalTypes MetricIntervalType { get; set; }

        /// <summary>
        /// Start of the interval.
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// The value as bytes in the metric's MetricDataType.
        /// </summary>
        public byte[] Value { get; set; }

        #endregion
    }
}
