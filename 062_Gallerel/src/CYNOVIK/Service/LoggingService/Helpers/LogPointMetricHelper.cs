/*
 * Counts log-point activity into time-bucketed metrics and passes the totals to MetricManager, and
 * provides typed accessors over the raw bytes a MetricValue holds. CreateMetrics defines the
 * metric to count. Each Add call increments hour, day, month and total buckets in the log point's
 * in-memory metrics. Complete then copies those accumulated buckets onto the matching saved log
 * points, creating the metric record where it is missing, and merges everything under one
 * transmission id. The managers are built lazily from the connection string and domain user given
 * to the constructor. Every typed accessor first checks that the metric's data type matches the
 * requested one, unless the type is Binary.
 */
namespace CYNOVIK.Service.LoggingService.Helpers
{
    using VALRITO.Libraries.Common.Cache;
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Libraries.Service.Contracts;
    using CYNOVIK.Libraries.Core;
    using CYNOVIK.Libraries.Model.Config;
    using log4net;
    using LazyCache;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Unit = VALRITO.Libraries.Common.Generic.DateTimes.Unit;

    public class LogPointMetricHelper
    {
        private static readonly ILog log = LogManager.GetLogger("LogPointMetricHelper");

        private const string EVENTS_IN_LOG_POINT = "Number of events";

        private readonly string _connectionString;
        private readonly string _domainUser;

        internal IAppCache _cache;

        private AuditManager _auditManager;
        private SystemParameterManager _systemParameterManager;
        private MetricManager _metricManager;

        /// <summary>
        /// Each manager is created on first access and then reused for this helper's lifetime.
        /// </summary>
        internal AuditManager AuditManager => GetManager(ref _auditManager);
        internal SystemParameterManager SystemParameterManager => GetManager(ref _systemParameterManager);
        internal MetricManager MetricManager => GetManager(ref _metricManager);

        /// <summary>
        /// The backing field is passed by ref so the created instance is stored there. T must have
        /// a public constructor taking two strings, or Activator.CreateInstance throws.
        /// </summary>
        private T GetManager<T>(ref T privateManager)
        {
            if (privateManager == null)
            {
                privateManager = (T)Activator.CreateInstance(typeof(T), _connectionString, _domainUser);
            }

            return privateManager;
        }

        public LogPointMetricHelper(ref IServiceSettings settings, string domainUser)
        {
            _connectionString = settings.ConnectionString;
            _domainUser = domainUser;

            // Wraps the cache that CacheManager returns for this connection string in a LazyCache
            // CachingService.
            _cache = new CachingService(CacheManager.Instance.GetCache(_connectionString));
        }

        public LogPointMetricHelper(string connectionString, string domainUser)
        {
            _connectionString = connectionString;
            _domainUser = domainUser;

            _cache = new CachingService(CacheManager.Instance.GetCache(_connectionString));
        }

        /// <summary>
        /// Returns a new list on every call, holding one Long metric whose flags turn on all four
        /// intervals that Add updates.
        /// </summary>
        internal List<Metric> CreateMetrics()
        {
            return new List<Metric> {
                new Metric
                {
                    Name = EVENTS_IN_LOG_POINT,
                    MetricDataType = MetricDataTypes.Long,
                    MetricIntervalTypes = MetricIntervalTypes.Hour | MetricIntervalTypes.Day | MetricIntervalTypes.Month | MetricIntervalTypes.Total
                }
            };
        }

        /// <summary>
        /// Makes one call per interval for each metric. AddOrUpdateMetric ignores any interval the
        /// metric's flags do not include, so a metric flagged only Day gets a single bucket per
        /// call.
        /// </summary>
        internal void Add(LogPoint logPoint)
        {
            foreach (var metric in logPoint.Metrics)
            {
                AddOrUpdateMetric(logPoint, metric, MetricIntervalTypes.Hour, Unit.Hour);
                AddOrUpdateMetric(logPoint, metric, MetricIntervalTypes.Day, Unit.Day);
                AddOrUpdateMetric(logPoint, metric, MetricIntervalTypes.Month, Unit.Month);
                AddOrUpdateMetric(logPoint, metric, MetricIntervalTypes.Total, Unit.Unknown);
            }
        }

        private void AddOrUpdateMetric(LogPoint logPoint, Metric metric, MetricIntervalTypes metricIntervalType, Unit startOf)
        {
            // HasFlag checks one bit of a combined flags value, so a metric created by
            // CreateMetrics passes for all four intervals.
            if (metric.MetricIntervalTypes.HasFlag(metricIntervalType))
            {
                // The values dictionary is created on first use, so a metric can start with no
                // values.
                if (metric.MetricValues == null)
                {
                    metric.MetricValues = new Dictionary<KeyValuePair<MetricIntervalTypes, DateTime>, MetricValue>();
                }

                // LastSeen must be set. Calls whose LastSeen gives the same start for this unit
                // share a bucket key. Total passes Unit.Unknown as its unit.
                DateTime dateTime = logPoint.LastSeen.Value.StartOf(startOf);
                KeyValuePair<MetricIntervalTypes, DateTime> key = new KeyValuePair<MetricIntervalTypes, DateTime>(metricIntervalType, dateTime);

                // The first hit on a key stores 1, and later hits add 1. For example, three Add
                // calls in the same hour leave that hour's bucket at 3.
                if (!metric.MetricValues.ContainsKey(key))
                {
                    MetricValue metricValue = new MetricValue
                    {
                        MetricIntervalType = metricIntervalType,
                        DateTime = dateTime,
                    };

                    // Throws NotSupportedException if the metric's data type is neither Long nor
                    // Binary.
                    metricValue.SetLongValue(metric, 1);
                    metric.MetricValues.Add(key, metricValue);
                }
                else
                {
                    metric.MetricValues[key].AddLongValue(metric, 1);
                }
            }
        }

        /// <summary>
        /// Each log point needs EndPointId and MessageTypeId set, and its (EndPointId,
        /// MessageTypeId) pair must be a key in logPointsWithData. That entry must hold exactly one
        /// metric with the event-count name, otherwise the lookups throw. One transmission id is
        /// shared by every save and by the final merge.
        /// </summary>
        internal void Complete(List<LogPoint> logPoints, Dictionary<KeyValuePair<int, int>, LogPoint> logPointsWithData)
        {
            SequentialGuid transmissionId = SequentialGuid.NewSequentialGuid();

            List<Metric> metrics = new List<Metric>();

            foreach (LogPoint logPoint in logPoints)
            {
                KeyValuePair<int, int> key = new KeyValuePair<int, int>(logPoint.EndPoint.EndPointId.Value, logPoint.MessageType.MessageTypeId.Value);
                // SingleOrDefault returns null when the metric is absent and throws if the name
                // appears more than once.
                Metric metric = logPoint.Metrics.SingleOrDefault(m => m.Name == EVENTS_IN_LOG_POINT);
                if (metric == null)
                {
                    // When the saved log point lacks the metric, its definition is taken from the
                    // accumulated data, saved against this log point, and the returned metric is
                    // attached.
                    metric = logPointsWithData[key].Metrics.Single(m => m.Name == EVENTS_IN_LOG_POINT);
                    metric = MetricManager.SaveInLogPoint(logPoint, metric, transmissionId);
                    logPoint.Metrics.Add(metric);
                }
                // Assigns the accumulated dictionary itself, so the saved metric and the data
                // entry share one set of bucket values.
                metric.MetricValues = logPointsWithData[key].Metrics.Single(m => m.Name == EVENTS_IN_LOG_POINT).MetricValues;

                metrics.Add(metric);
            }

            // A single merge call sends the metrics of all log points together.
            MetricManager.MergeValues(metrics, transmissionId);
        }
    }

    /// <summary>
    /// Values are stored as raw bytes. Long, int and double use BitConverter in machine byte order,
    /// decimal uses BinaryWriter's 16-byte form, and string uses UTF-8.
    /// </summary>
    public static class MetricValueExtensions
    {
        public static decimal GetDecimalValue(this MetricValue metricValue, Metric metric)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.Decimal);

            using (MemoryStream memStream = new MemoryStream(metricValue.Value))
            using (BinaryReader binReader = new BinaryReader(memStream))
            {
                // ReadDecimal needs 16 bytes, so a shorter Value throws EndOfStreamException.
                return binReader.ReadDecimal();
            }
        }

        public static void SetDecimalValue(this MetricValue metricValue, Metric metric, decimal value)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.Decimal);

            using (MemoryStream memStream = new MemoryStream())
            using (BinaryWriter binWriter = new BinaryWriter(memStream))
            {
                binWriter.Write(value);
                metricValue.Value = memStream.ToArray();
            }
        }

        public static long GetLongValue(this MetricValue metricValue, Metric metric)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.Long);

            // Reads the first 8 bytes, and a Value shorter than that throws. An int written by
            // SetIntValue is only 4 bytes long.
            return BitConverter.ToInt64(metricValue.Value, 0);
        }

        public static void SetLongValue(this MetricValue metricValue, Metric metric, long value)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.Long);

            metricValue.Value = BitConverter.GetBytes(value);
        }

        public static void AddLongValue(this MetricValue metricValue, Metric metric, long addValue)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.Long);

            // Reads the stored long, adds to it and writes 8 fresh bytes. Value must already hold
            // at least 8 bytes, so SetLongValue has to run first.
            long longValue = BitConverter.ToInt64(metricValue.Value, 0) + addValue;

            metricValue.Value = BitConverter.GetBytes(longValue);
        }

        public static int GetIntValue(this MetricValue metricValue, Metric metric)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.Int);

            return BitConverter.ToInt32(metricValue.Value, 0);
        }

        public static void SetIntValue(this MetricValue metricValue, Metric metric, int value)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.Int);

            metricValue.Value = BitConverter.GetBytes(value);
        }

        public static double GetDoubleValue(this MetricValue metricValue, Metric metric)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.Double);

            return BitConverter.ToDouble(metricValue.Value, 0);
        }

        public static void SetDoubleValue(this MetricValue metricValue, Metric metric, double value)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.Double);

            metricValue.Value = BitConverter.GetBytes(value);
        }

        public static string GetStringValue(this MetricValue metricValue, Metric metric)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.String);

            // Decodes the whole byte array, so any non-string bytes become UTF-8 text as they
            // stand.
            return System.Text.Encoding.UTF8.GetString(metricValue.Value);
        }

        public static void SetStringValue(this MetricValue metricValue, Metric metric, string value)
        {
            ThrowExceptionOnInvalidConversion(metric.MetricDataType, MetricDataTypes.String);

            metricValue.Value = System.Text.Encoding.UTF8.GetBytes(value);
        }

        private static void ThrowExceptionOnInvalidConversion(MetricDataTypes from, MetricDataTypes to)
        {
            // Binary metrics accept every accessor. For example, calling SetDecimalValue on a Long
            // metric throws, while on a Binary metric it succeeds.
            if (from != MetricDataTypes.Binary && from != to)
            {
                throw new NotSupportedException(string.Format("Metric Data Type are note equal {0} <> {1}", from, to));
            }
        }
    }
}
