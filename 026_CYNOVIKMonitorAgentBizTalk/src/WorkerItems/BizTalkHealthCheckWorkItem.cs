/*
 * Runs a health check through HealthCheckHelper and hands the result to the source manager. It
 * runs once synchronously inside the constructor and again on each later Run. Timing and failures
 * go to a static log4net logger, and failures are logged as warnings.
 */
using System;
using log4net;
using System.Diagnostics;
using VALRITO.Libraries.Service.WorkItems.Base;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using CYNOVIK.Libraries.Contracts.DataContracts;
using System.Management;
using VALRITO.Libraries.Common.Generic;
using System.Threading;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
	public partial class BizTalkHealthCheckWorkItem : WorkItem
	{
		/// <summary>
		/// Static, so every instance of this work item writes to the same named logger.
		/// </summary>
		private static ILog _log = LogManager.GetLogger("IM Monitor Agent - BizTalk (HealthCheckWorker)");

		internal BizTalkHealthCheckWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
		{
			_connectionString = settings.ConnectionString;
			_sourceManager = sourceManager;
			// The cast throws if the settings are not ExtendedServiceSettings. Both fields must be
			// set before Run below, because Run reads _settings and _sourceManager.
			_settings = (ExtendedServiceSettings)settings;

			WorkItemName = "BizTalkHealthCheckWorkItem";
			// Any exception from the health check is caught inside Run, so it cannot make
			// construction fail.
			Run();
		}

		protected override void Run()
		{
			try
			{
				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				// A local copy lets the field be passed as ref IServiceSettings.
				IServiceSettings settings = _settings;
				HealthCheckHelper healthCheckHelper = new HealthCheckHelper(ref settings);

				_sourceManager.ResourcesUpdateHealthCheck(healthCheckHelper.DoHealthCheck());
				_log.Debug($"Time used to do health check {stopWatch.Elapsed.TotalMilliseconds} ms");

				stopWatch.Stop();
			}
			catch (Exception oErr)
			{
				_log.Warn($"Failed to do health check", oErr);
			}
		}
	}
}
