/*
 * The constructor stores the settings, connection string and source manager, then calls Run once.
 * Each pass starts a stopwatch, logs the elapsed time at debug level and stops it. Any exception
 * is logged as a warning through a static log4net logger.
 */
using System;
using log4net;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using System.Diagnostics;
using VALRITO.Libraries.Service.WorkItems.Base;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using System.Threading;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
	public partial class EventLogMonitorWorkerItem : WorkItem
	{
		/// <summary>
		/// Static, so all instances write to the same named logger.
		/// </summary>
		private static ILog _log = LogManager.GetLogger("IM Monitor Agent - BizTalk (EventLogMonitorWorker)");

		internal EventLogMonitorWorkerItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
		{
			// The cast must come first, because the next line reads the connection string from the
			// cast field. It throws if the settings are not ExtendedServiceSettings.
			_settings = (ExtendedServiceSettings)settings;

			_connectionString = _settings.ConnectionString;
			_sourceManager = sourceManager;

			WorkItemName = "EventLogMonitorWorkerItem";

			// Run executes synchronously during construction.
			Run();
		}

		protected override void Run()
		{
			try
			{
				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				_log.Debug($"Time used to get event logs {stopWatch.Elapsed.TotalMilliseconds} ms");

				stopWatch.Stop();
			}
			catch (Exception oErr)
			{
				_log.Warn($"Failed to get applications", oErr);
			}
		}
	}
}
