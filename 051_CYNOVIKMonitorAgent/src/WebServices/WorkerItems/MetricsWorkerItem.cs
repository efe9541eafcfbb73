/*
 * Each run pushes every watched service's collected response times into that service's
 * ValueMetrics entry. All pushes share one UTC timestamp. The ResponseTimes lock is held for the
 * whole loop, so no list changes while it is read.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.WebServices.Models.Metrics;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;

namespace CYNOVIK.MonitorAgent.WebServices.WorkerItems
{
    /// <summary>
    /// Archives the web services' response times into their hour, day and week metrics.
    /// </summary>
    public class MetricsWorkerItem : WorkItem
    {
        private readonly SourceManager _sourceManager;

        internal MetricsWorkerItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            WorkItemName = "MetricsWorkerItem";
            _sourceManager = sourceManager;
        }

        protected override void Run()
        {
            // Taken once before the loop, so every service's push in this run carries the same
            // time.
            DateTime now = DateTime.UtcNow;

            lock (_sourceManager.ResponseTimes)
            {
                // Services are walked through the metrics dictionary, and each key is then looked
                // up in ResponseTimes.
                foreach (KeyValuePair<string, ValueMetrics> metrics in _sourceManager.ResponseTimeMetrics)
                {
                    metrics.Value.PushData(_sourceManager.ResponseTimes[metrics.Key], now);
                }
            }
        }
    }
}
