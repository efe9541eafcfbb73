using System;
using System.Collections.Generic;
using VALRITO.Models.Generic.Queues;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.BizTalk.Models.Metrics;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    /// <summary>
    /// Per-key history and metrics, keyed by counter name for throttling and by service id for
    /// suspended instances.
    /// </summary>
    public class BizTalkPerformanceCounters
    {
        /// <summary>
        /// All four dictionaries start empty rather than null, so callers can add or look up keys
        /// at once.
        /// </summary>
        public BizTalkPerformanceCounters()
        {
            ThrottlingLastHistory = new Dictionary<string, FixedSizedQueue<IStatistic>>();
            // The setter is internal, so outside code can fill this dictionary but not replace it.
            SuspendedInstancesLastHistory = new Dictionary<Guid, FixedSizedQueue<IStatistic>>();
            ThrottlingMetrics = new Dictionary<string, ValueMetrics>();
            SuspendedInstancesMetrics = new Dictionary<Guid, ValueMetrics>();
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is updating.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is updating; otherwise, <c>false</c>.
        /// </value>
        public bool IsUpdating { get; set; }

        /// <summary>
        /// Gets or sets the suspended instances last history.
        /// </summary>
        /// <value>
        /// The suspended instances last history.
        /// </value>
        public Dictionary<Guid, FixedSizedQueue<IStatistic>> SuspendedInstancesLastHistory { get; internal set; }

        /// <summary>
        /// Gets or sets the suspended instances metric.
        /// </summary>
        /// <value>
        /// The suspended instances metric.
        /// </value>
        public Dictionary<Guid, ValueMetrics> SuspendedInstancesMetrics { get; set; }

        /// <summary>
        /// Gets or sets the throttling last history.
        /// </summary>
        /// <value>
        /// The throttling last history.
        /// </value>
        public Dictionary<string, FixedSizedQueue<IStatistic>> ThrottlingLastHistory { get; set; }

        /// <summary>
        /// Gets or sets the throttling metric.
        /// </summary>
        /// <value>
        /// The throttling metric.
        /// </value>
        public Dictionary<string, ValueMetrics> ThrottlingMetrics { get; set; }
    }
}
