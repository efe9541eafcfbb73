/*
 * Each pass samples the "BizTalk:Message Agent" performance counters for every running host
 * instance, grouped per server. It appends one ThrottlingStatistic per host to a bounded history
 * and pushes the counter object to the source manager. ThrottlingHelper, seeded with the source
 * manager's current throttling state, then turns the source manager's throttling history into
 * health-check resources. A throttling flag is set when any of those resources is at Warning.
 * IsUpdating on the shared counters object is true for the duration of a pass.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using VALRITO.Models.Generic.Queues;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data.Interfaces;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
	public partial class BizTalkPerformanceCountersWorkerItem : WorkItem
	{
		/// <summary>
		/// Unlike some sibling work items, this constructor does not call Run, so the first sample
		/// waits for the first scheduled pass.
		/// </summary>
		internal BizTalkPerformanceCountersWorkerItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings, Models.BizTalkPerformanceCounters bizTalkPerformanceCounters) : base(interval, currentUser, ref settings)
		{
			WorkItemName = "BizTalkPerformanceCountersWorkerItem";

			_settings = (ExtendedServiceSettings)settings;
			_sourceManager = sourceManager;
			_performanceCounters = bizTalkPerformanceCounters;
		}

		protected override void Run()
		{
			// This flag is reset at the end of Run. That line is reached after both success and a
			// caught exception, because the try/catch swallows failures.
			_performanceCounters.IsUpdating = true;

			try
			{
				Stopwatch stopWatch = new Stopwatch();
				stopWatch.Start();

				IServiceSettings settings = _settings;

				HostHelper hostHelper = new HostHelper(ref settings);
				Dictionary<string, Resource> hosts = hostHelper.GetRunningHosts();
				// ToDictionary copies each counter list. Keys have the form "host@server".
				var allCounters = GetPerformanceCounters("BizTalk:Message Agent", hosts)
									.ToDictionary(entry => entry.Key, entry => entry.Value.ToList());

				// One timestamp is shared by all statistics taken in this pass, so entries from
				// the same sample line up across hosts.
				DateTime logTime = DateTime.UtcNow;
				foreach (KeyValuePair<string, List<PerformanceCounter>> counter in allCounters)
				{
					string counterKey = counter.Key;

					if (!_performanceCounters.ThrottlingLastHistory.ContainsKey(counterKey))
					{
						// A history queue with capacity 300 is created the first time a host key
						// is seen.
						_performanceCounters.ThrottlingLastHistory.Add(counterKey, new FixedSizedQueue<IStatistic>(300));
					}

					_performanceCounters.ThrottlingLastHistory[counterKey].Enqueue(new ThrottlingStatistic(counter.Value) { LogDateTime = logTime });
				}

				_sourceManager.PerformanceCountersUpdate(_performanceCounters);

				// The helper receives the source manager's current throttling state along with the
				// settings.
				ThrottlingHelper throttlingHelper = new ThrottlingHelper(ref settings, _sourceManager.GetThrottlingState());

				List<Resource> throttlingItems = throttlingHelper.UpdateThrottlingResource(_sourceManager._performanceCountersMetrics.ThrottlingLastHistory);

				_sourceManager.ResourcesUpdateHealthCheckThrottling(throttlingItems);

				// Exists returns false for an empty list, so no resources means the throttling
				// state is set to false.
				_sourceManager.ThrottlingStateUpdate(throttlingItems.Exists(r => r.StatusCode == ResourceStatusCode.Warning));

				stopWatch.Stop();
			}
			catch (Exception ex)
			{
				LogError("Failed to get resource status", ex);
			}


			// This reset runs after any exception has been caught above.
			_performanceCounters.IsUpdating = false;
		}

		/// <summary>
		/// Gets a dictionary of PerformanceCounter(s) for each given host (instance)
		/// </summary>
		/// <param name="categoryName">Name of the category.</param>
		/// <param name="instances">The instances.</param>
		/// <returns></returns>
		private Dictionary<string, List<PerformanceCounter>> GetPerformanceCounters(string categoryName, Dictionary<string, Resource> instances)
		{
			// The result holds one entry per host instance whose counter instance was found on its
			// server, keyed "host@server".
			Dictionary<string, List<PerformanceCounter>> retVal = new Dictionary<string, List<PerformanceCounter>>();

			// Group hosts on server
			Dictionary<string, List<string>> hostPerServer = new Dictionary<string, List<string>>();

			foreach (var instance in instances)
			{
				// "MyHost@SRV01" gives host MyHost and server SRV01. A key without '@' has length
				// 1 and is skipped. For "a@b@c", segments after the second are ignored.
				string[] hostAndServer = instance.Key.Split('@');
				if (hostAndServer == null || hostAndServer.Length <= 1)
				{
					continue;
				}

				string host = hostAndServer[0];
				string server = hostAndServer[1];

				// Grouping by server lets the category be opened once per machine instead of once
				// per host.
				if (hostPerServer.ContainsKey(server))
				{
					hostPerServer[server].Add(host);
				}
				else
				{
					hostPerServer.Add(server, new List<string> { host });
				}
			}

			// Iterate over "server-hosts"
			foreach (var onServer in hostPerServer)
			{
				try
				{
					// The category is opened by its literal name on the remote machine named by
					// the server key.
					PerformanceCounterCategory category = new PerformanceCounterCategory("BizTalk:Message Agent", onServer.Key);
					string[] instanceNames = category.GetInstanceNames();

					foreach(string hostInstance in onServer.Value) { 
						// Host instances that the server's counter category does not list are
						// skipped. The names are compared with Strings.Compare, using true as the
						// third argument.
						if (instanceNames.Any(n => VALRITO.Libraries.Common.Generic.Strings.Compare(n, hostInstance, true)))
						{
							List<PerformanceCounter> counters = category.GetCounters(hostInstance).ToList();

							// A duplicate key would make Add throw. The catch below would log it,
							// and the remaining hosts on that server would be skipped.
							retVal.Add($"{hostInstance}@{onServer.Key}", counters);
						}
					}
				}
				catch (Exception ex)
				{
					// An error is logged per server, so one unreachable server does not prevent
					// counters from the other servers from being returned.
					LogError($"Could not get PerformanceCounterCategory 'BizTalk:Message Agent' from server '{onServer.Key}')", ex);
				}
			}

			return retVal;
		}
	}
}
