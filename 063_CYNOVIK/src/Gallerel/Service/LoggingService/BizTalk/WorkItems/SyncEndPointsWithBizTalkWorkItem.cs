/*
 * Keeps one BizTalk log agent's endpoints in step with BizTalk by running the endpoint manager's
 * sync on each timer run. Core waits for this worker's first run before creating the agent's copy
 * workers.
 */
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Service;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Config;

namespace Gallerel.Service.LoggingService.BizTalk.WorkItems
{
    internal class SyncEndPointsWithBizTalkWorkItem : IMWorkItem
    {
        private LogAgent _logAgent;
        private IServiceSettings _settings;

        internal SyncEndPointsWithBizTalkWorkItem(double interval, string currentUser, LogAgent logAgent, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            WorkItemName = $"SyncEndPointsWithBizTalkWorkItem({logAgent.LogAgentValueId})";
            _settings = settings;
            _logAgent = logAgent;
        }

        protected override void Run()
        {
            var endPointManager = new EndPointManager(_settings.ConnectionString, CurrentUser);
            // A new manager is created on every run. The sync is keyed by LogAgentId, while the
            // worker name uses LogAgentValueId.
            endPointManager.SyncEndPointsWithBizTalk(_logAgent.BizTalkLogAgent.SyncEndPointsTracking, (int)_logAgent.LogAgentId);
        }
    }
}
