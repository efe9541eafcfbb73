/*
 * Exposes the monitoring service's web API: listing actions, starting an on-demand sync of one
 * monitoring agent, testing an alarm plugin and switching maintenance mode. Each implemented
 * endpoint first checks authentication, builds its ApiCollection with the base class response
 * helpers and turns unexpected exceptions into a 500 response. The class shares the extended
 * settings and the dictionary of per-agent synchronizer work items with Core. SyncMonitorAgent
 * reads that dictionary. MaintenanceMode either stops every work item and clears it, or restarts
 * the work items through Core and rebinds to the new coordinator's dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Contracts;
using CYNOVIK.Libraries.Core;
using Gallerel.Service.MonitoringService.Contracts;
using CYNOVIK.Service.MonitoringService.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using CYNOVIK.Service.MonitoringService.WorkItems;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Models;
using VALRITO.Models.Generic.Mustache.Actions;

namespace CYNOVIK.Service.MonitoringService
{
    /// <summary>
    /// Service API
    /// Version 3.0
    /// </summary>
    internal class ServiceApi : ServiceApiBase, IMonitoringService
    {
        // Libs
        private SystemParameterManager systemParameterManager;

        /// <summary>
        /// Used only when leaving maintenance mode, to read the intervals again and restart the
        /// work items.
        /// </summary>
        readonly Core _core;
        readonly ExtendedServiceSettings _settings;
        
        /// <summary>
        /// Keyed by monitoring agent id. The field holds the dictionary object passed in, and
        /// MaintenanceMode replaces it after a restart because the new coordinator owns a new
        /// dictionary.
        /// </summary>
        Dictionary<int, SourceSynchronizerWorkerItem> _sourceSynchronizerWorkerItems;

        internal ServiceApi(string version, ref CYNOVIK.Libraries.Model.Api.v2.ApiConnection apiConnection, string currentUser, ref IServiceSettings settings, Core core, ref Dictionary<int, SourceSynchronizerWorkerItem> sourceSynchronizerWorkerItems)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(Core))
        {
            _sourceSynchronizerWorkerItems = sourceSynchronizerWorkerItems;

            _settings = (ExtendedServiceSettings)settings;
            _core = core;

            systemParameterManager = new SystemParameterManager(_settings.ConnectionString, currentUser);
        }

        /// <summary>
        /// Available Actions in the Mustache meny
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override ApiCollection Actions(string filter = "")
        {
            try
            {
                if (!this.IsAuthenticated())
                {
                    return this.Response_Unauthorized();
                }

                // Each action from ActionsHelper becomes the Data of one item, inside a collection
                // tagged with the API version.
                var logEvent = new Collection();
                logEvent.Version = _version;
                logEvent.Items = new List<Item>();

                foreach (var action in ActionsHelper.GetActions())
                {
                    var item = new Item { Data = action };
                    logEvent.Items.Add(item);
                }

                return this.Response_Ok_WithEtag(logEvent);
            }
            catch (Exception ex)
            {
                return this.Response_Exception(ex, "Monitoring Agent sync exception occurred", "500");
            }
        }

        public ApiCollection SyncSource(int sourceId, int timeout = 1)
        {
            // Delegates with the same agent id and timeout.
            return this.SyncMonitorAgent(sourceId, timeout);
        }

        /// <summary>
        /// Sync Monitoring Agent
        /// </summary>
        /// <param name="monitorAgentId"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public ApiCollection SyncMonitorAgent(int monitorAgentId, int timeout = 1)
        {
            try
            {
                if (!this.IsAuthenticated())
                {
                    return this.Response_Unauthorized();
                }

                // Checked before any database access, since in maintenance mode the work items are
                // stopped and the dictionary is empty.
                if (_settings.InMaintenanceMode)
                {
                    return this.Response_BadRequest("400", "Maintenance Mode", "Gallerel Monitoring Service is set in Maintenance Mode and the Agent can not therefore not be synced");
                }

                string message;

                // Check against DB
                var monitorAgent = new CYNOVIK.Libraries.Core.MonitorAgentManager(_settings.ConnectionString, _currentUser).GetById(monitorAgentId, true);
                // Unknown and deleted agents are rejected before the work item lookup, with 404
                // and 400 in that order.
                if (monitorAgent == null)
                {
                    return Response_NotFound("404", "Not Found", string.Format("The specified  MonitorAgentId '{0}' did not match with any of the existing Monitoring Agents", monitorAgentId));
                }

                if (monitorAgent.IsDeleted)
                {
                    return Response_BadRequest("400", "Monitoring Agent is deleted", string.Format("The Monitoring Agent with Id '{0}' is deleted and can not be synced", monitorAgentId));
                }


                // A missing entry means the coordinator has not created a synchronizer for this
                // agent yet; that is reported as 400 and no synchronizer is started here.
                if (_sourceSynchronizerWorkerItems.ContainsKey(monitorAgentId))
                {
                    // An item that is pausing or already paused is refused with 400.
                    if (_sourceSynchronizerWorkerItems[monitorAgentId].IsPausing || _sourceSynchronizerWorkerItems[monitorAgentId].State == WorkItemState.Paused)
                    {
                        return Response_BadRequest("400", "Monitoring is paused", string.Format("The Gallerel Monitoring Service has paused synchronization with Monitoring Agent with Id '{0}'", monitorAgentId));
                    }

                    // RunNow starts a run, and the call then waits on CompletedRun for at most
                    // timeout seconds. Both outcomes return 200 and only the message differs: with
                    // the default of 1, a run that finishes within one second reports success,
                    // otherwise it goes on in the background.
                    _sourceSynchronizerWorkerItems[monitorAgentId].RunNow();

                    if (_sourceSynchronizerWorkerItems[monitorAgentId].CompletedRun.WaitOne(TimeSpan.FromSeconds(timeout)))
                    {
                        message = "The request to synchronize with the Monitoring Agent was successful";
                    }
                    else
                    {
                        message = "Background synchronization with the Monitoring Agent has started";
                    }
                }
                else
                {
                    return Response_BadRequest("400", "Monitoring has not started yet", string.Format("The Gallerel Monitoring Service has not started to monitor the Monitoring Agent with id '{0}' and it can therefore not be synced", monitorAgentId));
                }

                return this.Response_Ok_WithEtag(this.CreateCollection_SingleOk(message));
            }
            catch (Exception ex)
            {
                return this.Response_Exception(ex, string.Format("Failed to synchronize with the Monitoring Agent: {0}", monitorAgentId), "500");
            }
        }

        /// <summary>
        /// Execute a test of the Alarm Plugin
        /// </summary>
        /// <param name="alarm"></param>
        /// <param name="status"></param>
        public ApiCollection ExecuteTest(Alarm alarm, MonitorStatusCode status)
        {
            try
            {
                if (!this.IsAuthenticated())
                {
                    return this.Response_Unauthorized();
                }

                // Checks run in order (null alarm, missing AlarmId, then status), and each failure
                // returns its own 400 message.
                if (alarm == null)
                {
                    return this.Response_BadRequest("400", "Bad Request", "Parameter alarm must be set as an Alarm object");
                }

                if (!alarm.AlarmId.HasValue)
                {
                    return this.Response_BadRequest("400", "Bad Request", "Parameter alarm must be set as an Alarm object with an AlarmId");
                }

                // IsDefined rejects integer values cast to MonitorStatusCode that match no named
                // member.
                if(!Enum.IsDefined(typeof(MonitorStatusCode), status))
                {
                    return this.Response_BadRequest("400", "Bad Request", "Parameter status must be set to a correct MonitorStatusCode Enum value");
                }

                // Copied into a local of the interface type because the helper takes the settings
                // by ref, which needs a variable of exactly that type.
                var settings = (IServiceSettings)_settings;

                var handler = new TestAlarmPluginHelper(ref settings, _currentUser);
                var alarmDistribution = handler.TestAlarmPlugin(alarm, status);
                string alarmLogDescripton = null;

                if (alarmDistribution != null)
                {
                    if (alarmDistribution.History != null && alarmDistribution.History.Count > 0)
                    {
                        // Each history entry becomes "[name of its status code] log text", and the
                        // entries are joined with CRLF, so two entries give two lines. The Count
                        // check above keeps Aggregate from running on an empty sequence, where it
                        // would throw.
                        alarmLogDescripton = alarmDistribution.History
                            .Select(h => "[" + Enum.GetName(typeof(AlarmHistoryStatusCode), h.StatusCode) + "] " + h.LogText)
                            .Aggregate((c, n) => string.Format("{0}\r\n{1}", c, n));
                    }
                }

                // A null distribution, or one without an exception, counts as success; only a
                // captured exception leads to the error response.
                if (alarmDistribution == null || alarmDistribution.Exception == null)
                {
                    string message = "Alarm execution was successful";

                    if (alarmLogDescripton != null)
                    {
                        message += "\r\n" + alarmLogDescripton;
                    }

                    return this.Response_Ok_WithEtag(this.CreateCollection_SingleOk(message));
                }
                else
                {
                    string message = "An error occurred while testing the Alarm Plugin";

                    if (alarmDistribution != null)
                    {
                        if (alarmLogDescripton != null)
                        {
                            message += "\r\n" + alarmLogDescripton;
                        }

                        // The plugin's captured exception is logged and returned as a 500, with
                        // the history text added to the message.
                        this.LogError(message, alarmDistribution.Exception);
                        return Response_Exception(alarmDistribution.Exception, message, "500");
                    }
                    else
                    {
                        this.LogError(message, null);
                        return this.Response_InternalServerError("", "", message);
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogError("Failed to execute a test of the Alarm Plugin!", ex);
                return Response_Exception(ex, "An error occurred while testing the Alarm Plugin", "500");
            }
        }

        /// <summary>
        /// Get configuration (not implemented)
        /// </summary>
        /// <returns></returns>
        public override ApiCollection Configuration()
        {
            // Always answers not implemented, with no authentication check.
            return this.Response_NotImplemented();
        }

        /// <summary>
        /// Save configuration (not implemented)
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public override ApiCollection SaveConfiguration(string configuration)
        {
            return this.Response_NotImplemented();
        }

        /// <summary>
        /// Set the Maintenance Mode of the Windows service
        /// </summary>
        public ApiCollection MaintenanceMode(bool isMaintenance)
        {
            try
            {
                if (!this.IsAuthenticated())
                {
                    return this.Response_Unauthorized();
                }

                // Core.StartWorkerThreads stores this controller in the settings, so it is the one
                // running the current work items.
                var workItemController = _settings.WorkItemController;

                if (isMaintenance == true) // Enter the maintenance mode
                {
                    // Entering maintenance mode when it is already set does nothing and still
                    // returns OK.
                    if (_settings.InMaintenanceMode == false) // only handle the maintenance mode if it's not already set
                    {
                        // The flag is set before stopping, so SyncMonitorAgent starts refusing
                        // requests at once.
                        _settings.InMaintenanceMode = true;

                        this.LogInformation(string.Format("Entering Maintenance Mode, stopping all {0} threads", workItemController.CountWorkItems()));
                        workItemController.StopAll();

                        // Clearing empties the dictionary object itself, so every holder of this
                        // reference sees it empty.
                        _sourceSynchronizerWorkerItems.Clear();

                        this.LogInformation("Successfully entered the Maintenance Mode, all threads are now stopped");
                    }
                }
                else // Exit the maintenance mode
                {
                    if (_settings.InMaintenanceMode == true) // only handle the maintenance mode if it's not already set
                    {
                        this.LogInformation("Exiting Maintenance Mode, starting threads");
                        // The stopped items are removed first, so the controller holds only the
                        // new set that StartWorkerThreads adds.
                        workItemController.RemoveAll();

                        double cleanUpTimerInterval;
                        // If the cleanup interval in the database is missing or not a number, this
                        // throws. The catch then returns 500 and InMaintenanceMode stays true,
                        // because the flag is cleared only after the restart succeeds.
                        _core.GetIntervals(out cleanUpTimerInterval);

                        // StartWorkerThreads waits for the plugin checker's first run before
                        // adding the other items, then starts them all and stores the controller
                        // in the settings again.
                        var sourceCoordinatorWorkerItem = _core.StartWorkerThreads(cleanUpTimerInterval, false);

                        // Rebinds to the new coordinator's dictionary, since the old one was
                        // emptied on entering maintenance mode.
                        _sourceSynchronizerWorkerItems = sourceCoordinatorWorkerItem._sourceSynchronizerWorkerItems;
                        _settings.InMaintenanceMode = false;

                        this.LogInformation(string.Format("Successfully exited the Maintenance Mode, all {0} threads are now restarted", workItemController.CountWorkItems()));
                    }
                }

                // OK with true is returned whether or not the mode actually changed.
                return this.Response_Ok_WithEtag(this.CreateCollection_SingleOk(true));
            }
            catch (Exception ex)
            {
                return this.Response_Exception(ex, string.Format("An error occurred while asking/settings the Maintenance Mode='{0}'", isMaintenance), "500");
            }
        }
    }
}
