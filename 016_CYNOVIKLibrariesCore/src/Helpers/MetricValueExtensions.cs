using System;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core.Helpers
{
    /// <summary>
    /// Reads and writes a metric value's bytes as the metric's data type; the log point counters
    /// are longs, stored as the 8 bytes BitConverter writes.
    /// </summary>
    internal static class MetricValueExtensions
    {
        public static void SetLongValue(this MetricValue metricValue, Metric metric, long value)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.Long);

            metricValue.Value = BitConverter.GetBytes(value);
        }

        public static void AddLongValue(this MetricValue metricValue, Metric metric, long addValue)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.Long);

            metricValue.Value = BitConverter.GetBytes(BitConverter.ToInt64(metricValue.Value, 0) + addValue);
        }

        private static void ThrowExceptionOnInvalidConversion(MetricDataTypes from, MetricDataTypes to)
        {
            if (from != to)
            {
                throw new NotSupportedException(string.Format("Metric Data Type are note equal {0} <> {1}", from, to));
            }
        }
    }
}
