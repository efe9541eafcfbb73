using System.Collections.Generic;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.Base.Time;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Core.Interfaces;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The metric manager
    /// </summary>
    public class MetricManager : BaseManager
    {
        #region Contexts

        /// <summary>
        /// Built once in the constructor and reused by every call, so each manager instance talks
        /// to one connection string and one user for its whole lifetime.
        /// </summary>
        private Metrics metricsContext;

        #endregion

        #region Core methods
        
        /// <summary>
        /// Manager constructor.
        /// </summary>
        /// <param name="connectionString">The connection string to the database</param>
        /// <param name="currentUser">the ids server replacement user</param>
        public MetricManager(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
            this.metricsContext = new Metrics(connectionString, currentUser);
        }

        #endregion

        #region Get

        /// <summary>
        /// Generates the metric values for the given date time intervals.
        /// </summary>
        /// <param name="metrics">The metrics for which values are requested</param>
        /// <param name="metricIntervalType">The expected interval between data</param>
        /// <param name="dateTimeRange">The interval for which data are requested</param>
        /// <returns>The same metric objects with the new values</returns>
        public List<Metric> GetMetricValues(List<Metric> metrics, MetricIntervalTypes metricIntervalType, DateTimeRange dateTimeRange)
        {
            // Returns whatever the data context returns; per the summary the same metric objects
            // come back with their values filled in, so callers should not count on getting a
            // fresh list.
            return this.metricsContext.SelectValues(metrics, metricIntervalType, dateTimeRange);
        }

        /// <summary>
        /// Generates metrics and its children metrics for the given date time intervals.
        /// </summary>
        /// <param name="metricIntervalType">The expected interval between data</param>
        /// <param name="dateTimeRange">The interval for which data are requested</param>
        /// <returns>Value of metrics</returns>
        public List<MetricValue> GetMetricValuesInLogPoints(MetricIntervalTypes metricIntervalType, DateTimeRange dateTimeRange)
        {
            return this.metricsContext.SelectValuesInLogPoints(metricIntervalType, dateTimeRange);
        }
        #endregion

        #region Save

        /// <summary>
        /// Writes one metric against one log point; the correlation id ties the write to the other
        /// log point records of the same operation.
        /// </summary>
        public Metric SaveInLogPoint(LogPoint logPoint, Metric metric, SequentialGuid correlationId)
        {
            return this.metricsContext.InsertInLogPoint(logPoint, metric, correlationId);
        }

        /// <summary>
        /// Saves the whole list in one call with a single correlation id, so every metric in the
        /// batch is logged under the same operation.
        /// </summary>
        public void MergeValues(List<Metric> saveToDatabase, SequentialGuid correlationId)
        {
            this.metricsContext.MergeValues(saveToDatabase, correlationId);
        }

        #endregion
    }
}
