/*
 * Runs the BizTalk side of the logging service. The constructor starts setup on a background task.
 * That task loads the active log agents that have an active BizTalk log agent and makes sure two
 * default message types exist. For each agent it then registers three work items: an endpoint
 * sync, a copy of tracked events and data, and a retry for late tracked data. The endpoint sync
 * item is started and its first run is awaited before that agent's copy items are added. All items
 * are started together once every agent has been handled, and Stop stops them all.
 */
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Common.Time;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Service.LoggingService.BizTalk.WorkItems;
using System.Linq;
using System.Threading.Tasks;
using CopyTrackedDataRetryWorkItem = CYNOVIK.Service.LoggingService.BizTalk.WorkItems.CopyTrackedDataRetryWorkItem;
using static CYNOVIK.Libraries.Core.SystemParameterKeys;
using CYNOVIK.Libraries.Service;
using CYNOVIK.Libraries.Service.Contracts;

namespace CYNOVIK.Service.LoggingService.BizTalk
{
    public class Core : IMWorkItemControllerServiceCore
    {
        #region Constructor

        public Core(ref IServiceSettings settings) : base(typeof(Core), ref settings)
        {
            _settings = settings;

            // Setup runs on a thread-pool task, so the constructor returns at once. Any exception
            // from setup is not passed to the caller. It is only logged through this continuation,
            // which runs when the task faults.
            Task.Factory.StartNew(StartBizTalkLogging).ContinueWith(
                t => LogError("Gallerel Logging Service: BizTalk logging setup failed", t.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        #endregion Constructor

        public void StartBizTalkLogging()
        {
            // Agents without a BizTalk log agent, or with an inactive one, are dropped here. If
            // none are left, no message types are created and no work items are added.
            var logAgents = new LogAgentManager(_settings.ConnectionString, _currentUser).GetAllActive()
                .Where(la => la.BizTalkLogAgent != null && la.BizTalkLogAgent.IsActive).ToList();

            // See that message types from BizTalk exists
            if (logAgents.Count > 0) CreateBizTalkDefaultMessageTypes();

            foreach (var logAgent in logAgents)
            {
                WorkItem workItem = new SyncEndPointsWithBizTalkWorkItem(
                    TimeHelper.SecondsToMilliseconds(CheckAndGetMinPollingInterval(logAgent.BizTalkLogAgent
                        .SyncEndPointsPollingInterval)),
                    _currentUser, logAgent, ref _settings);

                workItemController.AddWorkItem(workItem, false);

                workItem.Start(true);

                // Blocks the setup task until the first sync run for this agent completes. With
                // several agents, their first syncs therefore run one after another.
                workItem.CompletedRun.WaitOne();

                WorkItem copyTrackSync = new CopyTrackedEventsAndDataWorkItem(
                    TimeHelper.SecondsToMilliseconds(CheckAndGetMinPollingInterval(logAgent.BizTalkLogAgent
                        .CopyTrackedEventsAndDataPollingInterval)),
                    _currentUser, logAgent, ref _settings);

                workItemController.AddWorkItem(copyTrackSync, true);

                // The interval is fixed at 600000 ms (ten minutes). It does not go through the
                // five-second floor used for the other two items.
                WorkItem copyTrackDataRetry = new CopyTrackedDataRetryWorkItem(600000, _currentUser, logAgent, ref _settings);

                workItemController.AddWorkItem(copyTrackDataRetry, false);

            }

            // Called after every agent's items are registered, including the sync items already
            // started above.
            workItemController.StartAll();
        }

        void CreateBizTalkDefaultMessageTypes()
        {
            var messageTypes = new CYNOVIK.Libraries.DAL.Config.MessageTypes(_settings.ConnectionString, _currentUser);

            // Both default message types are created with the same sequential tag id.
            var tagId = SequentialGuid.NewSequentialGuid();

            // A missing parameter yields null through ?., and TryParse on null returns false. Both
            // a missing value and a non-integer value therefore throw. The exception ends setup
            // and is logged by the continuation in the constructor.
            if (!int.TryParse(systemParameterManager.GetByKey(DaysToKeepMessageEventsDefault)?.Value, out var daysToKeepMessageEvents))
                throw new System.ArgumentException("Gallerel Logging Service: DaysToKeepMessageEventsDefault value is not of a valid integer data type.");

            if (!int.TryParse(systemParameterManager.GetByKey(DaysToKeepMessageDataDefault)?.Value, out var daysToKeepMessageData))
                throw new System.ArgumentException("Gallerel Logging Service: DaysToKeepMessageDataDefault value is not of a valid integer data type.");

            messageTypes.CreateIfNotExists("Unparsed Interchange", daysToKeepMessageEvents, daysToKeepMessageData, tagId);
            messageTypes.CreateIfNotExists("Serialized Interchange", daysToKeepMessageEvents, daysToKeepMessageData, tagId);
        }

        public void Stop()
        {
            workItemController.StopAll();
        }

        /// <summary>
        /// The interval is in seconds, and callers convert the result to milliseconds. Values below
        /// 5 are raised to 5. For example, 2 gives 5 and 30 stays 30.
        /// </summary>
        internal static double CheckAndGetMinPollingInterval(double pollingInterval)
        {
            return pollingInterval < 5 ? 5 : pollingInterval;
        }
    }
}
