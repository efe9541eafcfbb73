/*
 * Starts the BizTalk logging service. The constructor hands startup to a background task, which
 * loads the active log agents that have an active BizTalk configuration and ensures two default
 * message types exist. It then creates three workers per agent: endpoint sync, copy of tracked
 * events and data, and a retry for late tracked data. Each agent's endpoint sync worker is started
 * and waited on before that agent's other workers are created. All workers are started together at
 * the end, and Stop halts the same controller.
 */
using System.Linq;
using System.Threading.Tasks;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Common.Time;
using Gallerel.Service.LoggingService.BizTalk.WorkItems;
using CYNOVIK.Libraries.Service;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model;
using CYNOVIK.Libraries.DAL.Config;

namespace Gallerel.Service.LoggingService.BizTalk
{
    /// <summary>
    /// Core of the BizTalk logging service
    /// </summary>
    public class Core : IMWorkItemControllerServiceCore
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Core"/> class.
        /// </summary>
        public Core(ref IServiceSettings settings) : base(typeof(Gallerel.Service.LoggingService.BizTalk.Core), ref settings)
        {
            _settings = settings;
            // Startup runs off the constructor's thread. An exception from StartBizTalkLogging,
            // such as an invalid retention parameter, faults the task and is only logged by this
            // continuation, so StartAll is never reached.
            Task.Factory.StartNew(StartBizTalkLogging).ContinueWith(
                t => LogError("Gallerel Logging Service: startup failed", t.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Startup work, spun off in new Task
        /// </summary>
        public void StartBizTalkLogging()
        {
            //StartWorkItems for LogAgents
            var logAgents = new LogAgentManager(_settings.ConnectionString, _currentUser).GetAllActive().Where(la => la.BizTalkLogAgent != null && ((ConfigActiveDeletedItem)la.BizTalkLogAgent).IsActive).ToList();

            // Default message types are created only when at least one agent qualifies, so an
            // empty agent list also skips the retention parameter checks.
            if (logAgents.Count > 0)
                CreateBizTalkDefaultMessageTypes();

            foreach (var logAgent in logAgents)
            {
                {// Create a Sync Endpoint worker, sync new endpoints every xx, and start it
                    // Agent polling intervals are in seconds and are raised to at least 5 before
                    // conversion, e.g. a configured 2 becomes 5000 ms.
                    var workItem = new SyncEndPointsWithBizTalkWorkItem(
                        TimeHelper.SecondsToMilliseconds(CheckAndGetMinPollingInterval(logAgent.BizTalkLogAgent.SyncEndPointsPollingInterval)),
                        _currentUser,
                        logAgent,
                        ref _settings);

                    workItemController.AddWorkItem(workItem, false);
                    workItem.Start(true);
                    // Wait to add and start the next worker until the Sync endpoint is done
                    // This is a inital check for new endpoints
                    workItem.CompletedRun.WaitOne();
                }

                { // Create a Copy tracked event and Data worker, check every xx and start it
                    var workItem = new CopyTrackedEventsAndDataWorkItem(
                        TimeHelper.SecondsToMilliseconds(CheckAndGetMinPollingInterval(logAgent.BizTalkLogAgent.CopyTrackedEventsAndDataPollingInterval)),
                        _currentUser,
                        logAgent,
                        ref _settings);
                    // Added but not started here; it starts with StartAll, after every agent's
                    // endpoint sync has finished its first run.
                    workItemController.AddWorkItem(workItem, true);
                }
                { // Create a Copy data retry worker, check every 10 min
                    var workItem = new CopyTrackedDataRetryWorkItem(
                        TimeHelper.MinutesToMilliseconds(10),
                        _currentUser,
                        logAgent,
                        ref _settings);
                    workItemController.AddWorkItem(workItem, false);
                }
            }
            // Start all created workers
            workItemController.StartAll();
        }

        private void CreateBizTalkDefaultMessageTypes()
        {
            var registrationManager = new MessageTypes(_settings.ConnectionString, _currentUser);

            // One sequential GUID is shared by both CreateIfNotExists calls below.
            var userGuid = SequentialGuid.NewSequentialGuid();

            var settingDaysToKeepMessageEventsDefault = systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageEventsDefault);

            // Each of the three retention values must exist and parse as an int. Otherwise an
            // ArgumentException ends startup before either message type is created.
            if (settingDaysToKeepMessageEventsDefault is null || !int.TryParse(settingDaysToKeepMessageEventsDefault.Value, out int daysToKeepMessageEventsDefault))
                throw new System.ArgumentException("Gallerel Logging Service: DaysToKeepMessageEventsDefault value is not of a valid integer data type.");

            var settingDaysToKeepMessageDataDefault = systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageDataDefault);

            if (settingDaysToKeepMessageDataDefault is null || !int.TryParse(settingDaysToKeepMessageDataDefault.Value, out int daysToKeepMessageDataDefault))
                throw new System.ArgumentException("Gallerel Logging Service: DaysToKeepMessageDataDefault value is not of a valid integer data type.");

            var settingDaysToKeepMessageContextDefault = systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageContextDefault);

            if (settingDaysToKeepMessageContextDefault is null || !int.TryParse(settingDaysToKeepMessageContextDefault.Value, out int daysToKeepMessageContextDefault))
                throw new System.ArgumentException("Gallerel Logging Service: daysToKeepMessageContextDefault value is not of a valid integer data type.");

            registrationManager.CreateIfNotExists("Unparsed Interchange", daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault, daysToKeepMessageContextDefault, userGuid);
            registrationManager.CreateIfNotExists("Serialized Interchange", daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault, daysToKeepMessageContextDefault, userGuid);
        }

        /// <summary>
        /// Shutdown work
        /// </summary>
        public void Stop()
        {
            //Stop the log work item controller
            workItemController.StopAll();
        }

        /// <summary>
        /// Floors a polling interval in seconds at 5: 30 stays 30, while 0 or a negative value
        /// becomes 5.
        /// </summary>
        internal static double CheckAndGetMinPollingInterval(double pollingInterval)
        {
            if (pollingInterval < 5)
                return 5;
            return pollingInterval;

        }
    }
}
