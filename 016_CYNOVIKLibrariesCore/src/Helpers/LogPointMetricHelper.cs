/*
 * Builds event metrics for log points, accumulates their values in memory, then hands them to
 * MetricManager to store. CreateMetrics supplies one "Number of events" metric flagged for four
 * intervals. Add raises, for each metric on a log point, a value keyed by interval type and a time
 * computed from LastSeen. Complete copies those accumulated values onto matching log points,
 * saving any missing metric first, and merges them all under one sequential GUID. Managers are
 * created lazily from the connection string and domain user given to the constructor.
 */
using VALRITO.Libraries.Common.Cache;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Config;
using log4net;
using LazyCache;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.Libraries.Core.Helpers
{
    /// <summary>
    /// Metrics are calculated when a packet is inserted.
    /// </summary>
    public class LogPointMetricHelper
    {
        /// <summary>
        /// CreateMetrics uses this name to create the metric and Complete uses it to find it again,
        /// so both must stay identical.
        /// </summary>
        private const string EVENTS_IN_LOG_POINT = "Number of events";

        private static readonly ILog log = LogManager.GetLogger("LogPointMetricHelper");

        internal IAppCache _cache;

        private readonly string _connectionString;
        private readonly string _domainUser;

        private AuditManager privateAuditManager;
        internal AuditManager AuditManager
        {
            get
            {
                return GetManager<AuditManager>(ref privateAuditManager);
            }
        }
        private SystemParameterManager privateSystemParameterManager;
        internal SystemParameterManager SystemParameterManager
        {
            get
            {
                return GetManager<SystemParameterManager>(ref privateSystemParameterManager);
            }
        }
        private MetricManager privateMetricManager;
        internal MetricManager MetricManager
        {
            get
            {
                return GetManager<MetricManager>(ref privateMetricManager);
            }
        }
        /// <summary>
        /// Creates the manager on first access and reuses it afterwards. T needs a public
        /// constructor taking the connection string and domain user, otherwise Activator throws at
        /// runtime.
        /// </summary>
        private T GetManager<T>(ref T privateManager)
        {
            if (privateManager == null)
            {
                object o = Activator.CreateInstance(typeof(T), _connectionString, _domainUser);
                privateManager = (T)o;
            }
            return privateManager;
        }

        public LogPointMetricHelper(string connectionString, string domainUser)
        {
            _connectionString = connectionString;
            _domainUser = domainUser;
            _cache = new CachingService(CacheManager.Instance.GetCache(_connectionString));
        }

        public List<Metric> CreateMetrics()
        {
            return new List<Metric>
            {
                new Metric
                {
                    Name = EVENTS_IN_LOG_POINT,
                    MetricDataType = MetricDataTypes.Int64,
                    MetricIntervalTypes = MetricIntervalTypes.Second | MetricIntervalTypes.Minute | MetricIntervalTypes.Hour | MetricIntervalTypes.Day
                }
            };
        }
        /// <summary>
        /// Offers every metric all four intervals, and AddOrUpdateMetric skips those whose flag is
        /// unset. LastSeen must have a value, or .Value throws.
        /// </summary>
        public void Add(LogPoint logPoint)
        {
            foreach (Metric metric in logPoint.Metrics)
            {
                AddOrUpdateMetric(logPoint, metric, MetricIntervalTypes.Second, DateTimes.Unit.Millisecond);
                AddOrUpdateMetric(logPoint, metric, MetricIntervalTypes.Minute, DateTimes.Unit.Second);
                AddOrUpdateMetric(logPoint, metric, MetricIntervalTypes.Hour, DateTimes.Unit.Minute);
                AddOrUpdateMetric(logPoint, metric, MetricIntervalTypes.Day, DateTimes.Unit.Hour);
            }
        }

        /// <summary>
        /// Keys are (interval, DateTimes.StartOf(LastSeen, startOf)). A call that produces an
        /// existing key adds 1 to that value instead of creating an entry. For example, two adds
        /// landing on the same key leave one entry, set to 1 and then increased by 1.
        /// </summary>
        private void AddOrUpdateMetric(LogPoint logPoint, Metric metric, MetricIntervalTypes metricIntervalType, DateTimes.Unit startOf)
        {
            if (metric.MetricIntervalTypes.HasFlag(metricIntervalType))
            {
                if (metric.MetricValues == null)
                {
                    metric.MetricValues = new Dictionary<KeyValuePair<MetricIntervalTypes, DateTime>, MetricValue>();
                }
                DateTime currentMetricValueDateTime = DateTimes.StartOf(logPoint.LastSeen.Value, startOf);
                KeyValuePair<MetricIntervalTypes, DateTime> currentMetricValueKey = new KeyValuePair<MetricIntervalTypes, DateTime>(metricIntervalType, currentMetricValueDateTime);

                if (!metric.MetricValues.ContainsKey(currentMetricValueKey))
                {
                    MetricValue metricValue = new MetricValue
                    {
                        MetricIntervalType = metricIntervalType,
                        DateTime = currentMetricValueDateTime
                    };
                    metricValue.SetLongValue(metric, 1);
                    //Use add as metric values are dates and are checked every time they are updated
                    metric.MetricValues.Add(currentMetricValueKey, metricValue);
                }
                else
                {
                    metric.MetricValues[currentMetricValueKey].AddLongValue(metric, 1);
                }
            }
        }

        /// <summary>
        /// Each log point needs an entry in logPointsWithData under (EndPointId, MessageTypeId)
        /// that holds exactly one events metric. Otherwise the indexer or Single throws.
        /// </summary>
        public void Complete(List<LogPoint> logPoints, Dictionary<KeyValuePair<int, int>, LogPoint> logPointsWithData)
        {
            SequentialGuid sequentialGuid = SequentialGuid.NewSequentialGuid();
            List<Metric> directionMetrics = new List<Metric>();
            foreach (LogPoint logPoint in logPoints)
            {
                KeyValuePair<int, int> key = new KeyValuePair<int, int>(logPoint.EndPoint.EndPointId.Value, logPoint.MessageType.MessageTypeId.Value);
                Metric metric = logPoint.Metrics.SingleOrDefault(m => m.Name == EVENTS_IN_LOG_POINT);
                // A log point lacking the events metric gets one through SaveInLogPoint, using the
                // shared GUID, before values are attached.
                if (metric == null)
                {
                    metric = logPointsWithData[key].Metrics.Single(m => m.Name == EVENTS_IN_LOG_POINT);
                    metric = MetricManager.SaveInLogPoint(logPoint, metric, sequentialGuid);
                    logPoint.Metrics.Add(metric);
                }
                // Values always come from logPointsWithData and replace whatever the log point's
                // own metric held.
                metric.MetricValues = logPointsWithData[key].Metrics.Single(m => m.Name == EVENTS_IN_LOG_POINT).MetricValues;
                directionMetrics.Add(metric);
            }
            // Merges all metrics in one call, using the same GUID as any saves above.
            MetricManager.MergeValues(directionMetrics, sequentialGuid);
        }
    }
}
