/*
 * Each pass builds a HostHelper from the settings, reads the hosts and passes them to the source
 * manager's host update. The elapsed time goes to the base debug log. A failure is logged as a
 * warning, not an error, and the next scheduled pass tries again.
 */
using System;
using System.Diagnostics;
using VALRITO.Libraries.Service.WorkItems.Base;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
	public partial class BizTalkHostWorkItem : WorkItem
	{
		internal BizTalkHostWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings, nameof(BizTalkHostWorkItem))
		{
			_settings = (ExtendedServiceSettings)settings;
			_sourceManager = sourceManager;

			WorkItemName = "BizTalk (HostWorker)";

			Log("Created new work item BizTalk (HostWorker)");
		}

		protected override void Run()
		{
			try
			{
				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				IServiceSettings settings = _settings;

				// A new helper is built on every pass from a local IServiceSettings copy, because
				// a ref argument must match the parameter type exactly.
				HostHelper hostHelper = new HostHelper(ref settings);

				_sourceManager.ResourcesUpdateHosts(hostHelper.GetHosts());

				LogDebug($"Time used to get hosts {stopWatch.Elapsed.TotalMilliseconds} ms");

				stopWatch.Stop();
			}
			catch (Exception ex)
			{
				LogWarning("Failed to get hosts", ex);
			}
		}
	}
}
