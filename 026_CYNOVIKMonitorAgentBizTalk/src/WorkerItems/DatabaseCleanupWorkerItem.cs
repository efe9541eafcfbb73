using System;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.MonitorAgent.BizTalk.DAL.Metrics;
using CYNOVIK.MonitorAgent.BizTalk.Models;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
	/// <summary>
	/// Removes the suspended instances that ended long ago from the agent's own database
	/// (SuspendedInstances_Cleanup), when the agent keeps one.
	/// </summary>
	public class DatabaseCleanupWorkerItem : WorkItem
	{
		/// <summary>Ended suspended instances older than this are removed.</summary>
		private const int DaysToKeepSuspendedInstances = 90;

		private ExtendedServiceSettings _settings;

		internal DatabaseCleanupWorkerItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
		{
			WorkItemName = "BizTalk (DatabaseCleanupWorker)";
			_settings = (ExtendedServiceSettings)settings;
		}

		protected override void Run()
		{
			if (!_settings.UseMonitorAgentDatabase)
			{
				return;
			}

			try
			{
				var suspendedInstancesDataAccess = new SuspendedInstancesDataAccess(_settings.MonitorAgentConnectionString);
				if (suspendedInstancesDataAccess.CanConnect)
				{
					suspendedInstancesDataAccess.Cleanup(DaysToKeepSuspendedInstances);
				}
			}
			catch (Exception ex)
			{
				LogWarning("Failed to clean up the suspended instances in the Monitor Agent database", ex);
			}
		}
	}
}
