/*
 * Turns sampled throttling statistics into a throttling health-check resource and into chart
 * series. The constructor sets the warning threshold, which comes from the health-check
 * configuration when present. It also stores the isThrottling flag, which selects a strict or a
 * loose count. UpdateThrottlingResource flattens every per-key history queue, keeps the recent
 * samples and reports a Warning when enough samples show positive delivery or publishing
 * throttling. The static converters turn a history list into line data sets with one point per
 * sample, and they need no instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Common;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using CYNOVIK.MonitorAgent.BizTalk.Connectors;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.Libraries.Contracts.DataContracts;
using VALRITO.Models.Generic.Metrics.DataSet;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data.Interfaces;
using VALRITO.Models.Generic.Queues;
using VALRITO.Models.Generic.Metrics.Interfaces;
using VALRITO.Models.Generic.Metrics.Colors;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    /// <summary>
    /// ThrottlingHelper
    /// </summary>
    public class ThrottlingHelper : Log4NetLogger
    {
        /// <summary>
        /// Held as the extended settings type: the constructor's cast throws InvalidCastException
        /// for any other IServiceSettings implementation.
        /// </summary>
        private ExtendedServiceSettings _settings;
        /// <summary>
        /// When true, a warning needs threshold-many throttled samples; when false, it needs five
        /// times as many.
        /// </summary>
        private bool IsThrottling = false;
        /// <summary>
        /// Default for when the configuration has no throttling limit. It is used both as the
        /// window length in minutes and as the sample count that raises a warning.
        /// </summary>
        private int _throttlingLimitWarningThreshold = 15;

        #region Constructors

        /// <summary>
        /// ThrottlingHelper
        /// </summary>
        /// <param name="settings">IServiceSettings</param>
        public ThrottlingHelper(ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings, bool isThrottling) : base(ref settings, (string)null)
        {
            _settings = (ExtendedServiceSettings)settings;
            IsThrottling = isThrottling;

            // Each level is checked for null, so a missing section keeps the default of 15 instead
            // of throwing.
            if (_settings.HealthCheckConfiguration != null)
            {
                if (_settings.HealthCheckConfiguration.ThrottlingLimit != null)
                {
                    _throttlingLimitWarningThreshold = _settings.HealthCheckConfiguration.ThrottlingLimit.WarningThreshold;
                }
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// UpdateThrottlingResource
        /// </summary>
        public List<Resource> UpdateThrottlingResource(Dictionary<string, FixedSizedQueue<IStatistic>> throttlingLastHistory)
        {
            base.LogDebug("UpdateThrottlingResource", null);
            List<Resource> resources = new List<Resource>();
            // The list always has exactly one resource, which is Ok when the history dictionary is
            // null.
            resources.Add(this.GetThrottlingResource(throttlingLastHistory));
            return resources;
        }

        /// <summary>
        /// Each history entry must be a ThrottlingStatistic, or the foreach cast throws
        /// InvalidCastException. Every sample yields exactly one point, so the series stays aligned
        /// with the history.
        /// </summary>
        internal static LineDoubleDataSet ConvertMessageDeliveryThrottlingStateToLineIntDataSet(List<IStatistic> history, string key)
        {
            LineDoubleDataSet dataSet = new LineDoubleDataSet();
            ((GraphDataSetLine)dataSet).label = "Message delivery throttling state";
            dataSet.data = new List<double>();

            // be sure there are values for each throttling state; do not leave holes
            foreach (ThrottlingStatistic t in history)
            {
                if (t.MessageDeliveryThrottlingState >= 0)
                {
                    dataSet.data.Add(t.MessageDeliveryThrottlingState);
                }
                else
                {
                    // Reached for negative states and also for a NaN state, since NaN >= 0 is
                    // false. The point is kept as NaN rather than dropped.
                    dataSet.data.Add(double.NaN);
                }
            }
            return dataSet;
        }

        /// <summary>
        /// Same per-sample mapping for the publishing state, except that negative or NaN values
        /// become 0 instead of NaN.
        /// </summary>
        internal static LineDoubleDataSet ConvertMessagePublishingThrottlingStateToLineIntDataSet(List<IStatistic> history, string key)
        {
            LineDoubleDataSet dataSet = new LineDoubleDataSet();
            ((GraphDataSetLine)dataSet).label = "Message publishing throttling state";
            dataSet.data = new List<double>();

            // be sure there are values for each throttling state; do not leave holes
            foreach (ThrottlingStatistic t in history)
            {
                if (t.MessagePublishingThrottlingState >= 0)
                {
                    dataSet.data.Add(t.MessagePublishingThrottlingState);
                }
                else
                {
                    dataSet.data.Add(0);
                }
            }
            return dataSet;
        }

        /// <summary>
        /// Returns up to two series labelled with the key, delivery first and then publishing. The
        /// list is empty for null or empty history, or when no sample has a positive state in
        /// either series.
        /// </summary>
        internal static List<LineDoubleDataSet> ConvertThrottlingsToLineIntDataSet(string key, List<IStatistic> history)
        {
            List<LineDoubleDataSet> listLines = new List<LineDoubleDataSet>();

            if (history != null && history.Count > 0)
            {
                LineDoubleDataSet dataSetD = new LineDoubleDataSet();
                ((GraphDataSetLine)dataSetD).label = key + " Message delivery";
                dataSetD.data = new List<double>();
                dataSetD.SetColor(DefaultColor.deep_orange_600);

                LineDoubleDataSet dataSetP = new LineDoubleDataSet();
                ((GraphDataSetLine)dataSetP).label = key + " Message publishing";
                dataSetP.data = new List<double>();
                dataSetP.SetColor(DefaultColor.lightblue_600);

                // A series counts as present only if at least one sample is strictly above zero.
                // For example, delivery states 0, 2, 0 with all-zero publishing states return only
                // the delivery line.
                var hasD = history.Exists(ts => ((ThrottlingStatistic)ts).MessageDeliveryThrottlingState > 0);
                var hasP = history.Exists(ts => ((ThrottlingStatistic)ts).MessagePublishingThrottlingState > 0);

                if (hasD || hasP)
                {
                    // be sure there are values for each throttling; do not leave holes
                    foreach (ThrottlingStatistic t in history)
                    {
                        // Both series are filled for every sample even if only one is returned, so
                        // each has history.Count points. Negative or NaN states become 0.
                        if (t.MessageDeliveryThrottlingState >= 0 && !double.IsNaN(t.MessageDeliveryThrottlingState))
                        {
                            dataSetD.data.Add(t.MessageDeliveryThrottlingState);
                        }
                        else
                        {
                            dataSetD.data.Add(0);
                        }

                        if (t.MessagePublishingThrottlingState >= 0 && !double.IsNaN(t.MessagePublishingThrottlingState))
                        {
                            dataSetP.data.Add(t.MessagePublishingThrottlingState);
                        }
                        else
                        {
                            dataSetP.data.Add(0);
                        }
                    }

                    if(hasD)
                    {
                        listLines.Add(dataSetD);
                    }

                    if (hasP)
                    {
                        listLines.Add(dataSetP);
                    }
                }
            }

            return listLines;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// GetThrottlingResource
        /// </summary>
        private Resource GetThrottlingResource(Dictionary<string, FixedSizedQueue<IStatistic>> throttlingLastHistory)
        {
            // Stays Ok with empty log text unless a count below reaches the limit, and also when
            // the dictionary is null.
            var statusCode = ResourceStatusCode.Ok;
            string logText = string.Empty;

            if (throttlingLastHistory != null)
            {
                // The window is counted in minutes from the same threshold that later counts
                // samples, so a threshold of 15 means entries logged within the last 15 minutes.
                DateTime limit = DateTime.UtcNow.AddMinutes(-_throttlingLimitWarningThreshold);
                // Merges the samples of every key into one list; each sample must be a
                // ThrottlingStatistic or the cast throws.
                var hist = throttlingLastHistory.SelectMany((h) => h.Value.GetData()).Select(h => (ThrottlingStatistic)h).ToList();
                var h2 = hist.Where(ts => ts.LogDateTime >= limit).ToList();
                if (h2.Count > 0)
                {
                    // Only entries inside the window are kept when any exist; if none are that
                    // recent, the whole history is used instead of an empty list.
                    hist = h2;
                }
                
                bool isThrottlingD, isThrottlingP;

                // Example with a threshold of 15: in throttling mode, 15 samples with a positive
                // state trigger a warning, and otherwise 75 are needed. Delivery and publishing
                // are counted separately, so 10 of each do not add up. A threshold of 0 passes
                // both counts even for an empty history.
                if (IsThrottling)
                {
                    isThrottlingD = hist.Count(ts => ts.MessageDeliveryThrottlingState > 0) >= _throttlingLimitWarningThreshold;
                    isThrottlingP = hist.Count(ts => ts.MessagePublishingThrottlingState > 0) >= _throttlingLimitWarningThreshold;
                }
                else
                {
                    isThrottlingD = hist.Count(ts => ts.MessageDeliveryThrottlingState > 0) >= (_throttlingLimitWarningThreshold * 5);
                    isThrottlingP = hist.Count(ts => ts.MessagePublishingThrottlingState > 0) >= (_throttlingLimitWarningThreshold * 5);
                }

                if (isThrottlingD || isThrottlingP)
                {
                    statusCode = ResourceStatusCode.Warning;
                    logText = "Throttling exists";
                }
            }

            // Always under the health-check category with application id 0, whatever the status.
            Resource resource = new Resource()
            {
                CategoryId = BizTalkCategories.HealthCheck,
                ApplicationId = 0,
                Description = "Throttling",
                Name = "Throttling",
                StatusCode = statusCode,
                LogText = logText
            };
            return resource;
        }
        #endregion
    }
}
