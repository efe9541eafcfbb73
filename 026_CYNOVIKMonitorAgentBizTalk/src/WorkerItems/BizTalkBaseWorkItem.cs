/*
 * Each Run pass refreshes the source manager's BizTalk data through its connector in a fixed
 * order: applications, send ports, send port groups, receive locations, orchestrations, suspended
 * instances with their metrics, and then pipeline tracking. Every stage fetches from a connector
 * or helper and passes the result straight to the matching source manager update method. Each
 * stage has its own try/catch, so an exception in one is logged as an error and the remaining
 * stages still run in the same pass.
 */
using System;
using System.Diagnostics;
using VALRITO.Libraries.Service.WorkItems.Base;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using log4net;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
	public partial class BizTalkBaseWorkItem : WorkItem
	{
		/// <summary>
		/// The base constructor receives the class name through nameof. The settings are then cast
		/// to ExtendedServiceSettings, which throws InvalidCastException for any other
		/// IServiceSettings implementation.
		/// </summary>
		internal BizTalkBaseWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings, nameof(BizTalkBaseWorkItem))
		{
			_settings = (ExtendedServiceSettings)settings;

			_sourceManager = sourceManager;

			WorkItemName = "BizTalk (BaseWorker)";

			Log("Created new work item BizTalk (BaseWorker)");
		}

		protected override void Run()
		{
			#region Applications
			try
			{
				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				// Fetch and update sit in one expression, so if the connector call throws,
				// ApplicationsUpdate is never called and the catch below logs the failure.
				_sourceManager.ApplicationsUpdate(_sourceManager.Connector.GetApplicationResources());

				// Elapsed is read while the stopwatch is still running, so the logged time covers
				// both the connector fetch and the update.
				LogDebug($"Time used to get applications {stopWatch.Elapsed.TotalMilliseconds} ms.");

				stopWatch.Stop();
			}
			catch (Exception oErr)
			{
				LogError("Failed to get applications.", oErr);
			}
			#endregion

			#region Send ports
			try
			{
				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				_sourceManager.ResourcesUpdateSendPorts(_sourceManager.Connector.GetSendPortResources());

				LogDebug($"Time used to get send ports {stopWatch.Elapsed.TotalMilliseconds} ms.");

				stopWatch.Stop();
			}
			catch (Exception oErr)
			{
				LogError("Failed to get send ports.", oErr);
			}
			#endregion

			#region Send port groups
			try
			{
				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				_sourceManager.ResourcesUpdateSendPortGroup(_sourceManager.Connector.GetSendPortGroups());

				LogDebug($"Time used to get send ports groups {stopWatch.Elapsed.TotalMilliseconds} ms.");

				stopWatch.Stop();
			}
			catch (Exception oErr)
			{
				LogError("Failed to get send ports groups.", oErr);
			}
			#endregion

			#region Receive locations
			try
			{
				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				_sourceManager.ResourcesUpdateReceiveLocation(_sourceManager.Connector.GetReceiveLocationResources());

				LogDebug($"Time used to get receive locations {stopWatch.Elapsed.TotalMilliseconds} ms.");

				stopWatch.Stop();
			}
			catch (Exception oErr)
			{
				LogError("Failed to get receive locations", oErr);
			}
			#endregion

			#region Orchestration
			try
			{
				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				_sourceManager.ResourcesUpdateOrchestration(_sourceManager.Connector.GetOrchestrationResources());

				LogDebug($"Time used to get orchestrations {stopWatch.Elapsed.TotalMilliseconds} ms.");

				stopWatch.Stop();
			}
			catch (Exception oErr)
			{
				LogError("Failed to get orchestrations.", oErr);
			}
			#endregion

			#region Suspended instances, Pipelines and updates graph data

			try
			{
				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				// A local of type IServiceSettings is needed because a ref argument must match the
				// parameter type exactly, and the field is typed ExtendedServiceSettings.
				IServiceSettings settings = _settings;
				InstanceHelper instanceHelper = new InstanceHelper(ref settings);

				var services = _sourceManager.Connector.GetServices();

				// The source manager's _applications field is passed by ref together with the
				// connector's services, so the helper works against the collection the source
				// manager holds.
				_sourceManager.ResourcesUpdateInstances(instanceHelper.GetInstances(ref _sourceManager._applications, services));

				// GetInstancesMetrics is called on the same helper instance, after GetInstances
				// has run.
				_sourceManager.PushInstanceMetrics(instanceHelper.GetInstancesMetrics());

				LogDebug($"Time used to get suspended instances {stopWatch.Elapsed.TotalMilliseconds} ms.");

				stopWatch.Stop();
			}
			catch (Exception ex)
			{
				LogError("Failed to get suspended instances.", ex);
			}

			// Pipelines have their own try block, so a failure while reading suspended instances
			// does not stop pipeline tracking from being updated.
			try
			{
				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				IServiceSettings settings = _settings;
				HealthCheckHelper healthCheckHelper = new HealthCheckHelper(ref settings);
				var services = _sourceManager.Connector.GetServices();

				var pipelines = healthCheckHelper.GetTrackingForPipelines();

				_sourceManager.UpdatePipelines(pipelines);

				LogDebug($"Time used to get pipelines {stopWatch.Elapsed.TotalMilliseconds} ms.");

				stopWatch.Stop();
			}
			catch (Exception ex)
			{
				LogError("Failed to get pipelines.", ex);
			}

			#endregion
		}
	}	
}
