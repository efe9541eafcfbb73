/*
 * Fetches orchestration resources through the source manager's connector and stores them with
 * ResourcesUpdateOrchestration. Run is called once inside the constructor and again on each later
 * pass. Timing and failures go to a static log4net logger, and failures are logged as warnings.
 */
using System;
using log4net;
using System.Diagnostics;
using VALRITO.Libraries.Service.WorkItems.Base;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using System.Threading;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
	public partial class BizTalkOrchestrationWorkItem : WorkItem
	{
		private static ILog _log = LogManager.GetLogger("IM Monitor Agent - BizTalk (OrchestrationWork)");

		internal BizTalkOrchestrationWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
		{
			_connectionString = settings.ConnectionString;
			_sourceManager = sourceManager;

			WorkItemName = "BizTalkOrchestrationWorkItem";

			// Run is called after _sourceManager is assigned because Run reaches the connector
			// through it.
			Run();
		}

		protected override void Run()
		{
			try
			{
				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				// If the connector call throws, the update is skipped and only a warning is
				// logged.
				_sourceManager.ResourcesUpdateOrchestration(_sourceManager.Connector.GetOrchestrationResources());
				_log.Debug($"Time used to get orchestrations {stopWatch.Elapsed.TotalMilliseconds} ms");

				stopWatch.Stop();
			}
			catch (Exception oErr)
			{
				_log.Warn($"Failed to get orchestration", oErr);
			}
		}
	}
}
