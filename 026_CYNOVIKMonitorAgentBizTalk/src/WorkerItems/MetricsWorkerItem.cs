/*
 * Each pass appends the source manager's instance statistics to per-service history queues keyed
 * by ServiceId, capped at 300. For every suspended-instance and throttling history that holds at
 * least one entry, it pushes the whole queue into a ValueMetrics with the same key. The push is
 * stamped with the newest entry's time. When more than two minutes have passed since _lastSave,
 * the throttling metrics are written as JSON through SourceManager.WriteToMetricsFileJson.
 */
using System;
using System.Diagnostics;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using VALRITO.Models.Generic.Queues;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.BizTalk.Models.Metrics;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
	public partial class MetricsWorkerItem : WorkItem
	{

		protected override void Run()
		{
			try
			{
				Stopwatch stopWatch = new Stopwatch();
				stopWatch.Start();

				// Statistics that share a ServiceId go into the same queue, which is created with
				// capacity 300 on first use.
				foreach (InstancesStatistic instance in _sourceManager.GetInstancesMetrics())
				{
					Guid guid = instance.ServiceId;
					if (!_sourceManager._performanceCountersMetrics.SuspendedInstancesLastHistory.ContainsKey(guid))
					{
						_sourceManager._performanceCountersMetrics.SuspendedInstancesLastHistory.Add(guid, new FixedSizedQueue<IStatistic>(300));
					}

					_sourceManager._performanceCountersMetrics.SuspendedInstancesLastHistory[guid].Enqueue(instance);
				}

				foreach (var item in _sourceManager._performanceCountersMetrics.SuspendedInstancesLastHistory)
				{
					// GetLastOrDefault gives null for an empty queue. In that case no ValueMetrics
					// is created or updated for that key.
					IStatistic lastOne = item.Value.GetLastOrDefault();

					if (lastOne != null)
					{
						if (!_sourceManager._performanceCountersMetrics.SuspendedInstancesMetrics.ContainsKey(item.Key))
						{
							_sourceManager._performanceCountersMetrics.SuspendedInstancesMetrics.Add(item.Key, new ValueMetrics());
						}

						// PushData receives the whole queue plus the newest entry's timestamp, not
						// only the latest value.
						_sourceManager._performanceCountersMetrics.SuspendedInstancesMetrics[item.Key].PushData(item.Value, lastOne.LogDateTime);
					}
				}

				foreach (var item in _sourceManager._performanceCountersMetrics.ThrottlingLastHistory)
				{
					IStatistic lastOne = item.Value.GetLastOrDefault();

					if (lastOne != null)
					{
						if (!_sourceManager._performanceCountersMetrics.ThrottlingMetrics.ContainsKey(item.Key))
						{
							_sourceManager._performanceCountersMetrics.ThrottlingMetrics.Add(item.Key, new ValueMetrics());
						}

						_sourceManager._performanceCountersMetrics.ThrottlingMetrics[item.Key].PushData(item.Value, lastOne.LogDateTime);
					}
				}

				// Only save to file every now and then. This will record
				// data for every 2 minutes
				if (_lastSave.AddMinutes(2) < DateTime.UtcNow)
				{
					// serialize the metrics, and keep them in a file, so that they're available after a restart.
					MetricsModel metricsToStore = new MetricsModel();

					// Only throttling metrics are written to the file; suspended-instance metrics
					// are not included.
					foreach (var item in _sourceManager._performanceCountersMetrics.ThrottlingMetrics)
					{
						MetricsInFile metric = new MetricsInFile()
						{
							Name = item.Key,
							Throttling = new ThrottlingMetricsInFile(item.Value)
						};

						metricsToStore.Metrics.Add(metric);
					}

					SourceManager.WriteToMetricsFileJson(metricsToStore);

					// _lastSave advances only after the write returns. If the write throws, the
					// catch logs it and the next pass tries to save again.
					_lastSave = DateTime.UtcNow;
				}

				// The logged time covers the history updates and, on save passes, the file write.
				LogDebug($"Time used to archive graph data {stopWatch.Elapsed.TotalMilliseconds} ms");

				stopWatch.Stop();
			}
			catch (Exception ex)
			{
				LogError("Failed to archive graph data", ex);
			}
		}
	}
}
