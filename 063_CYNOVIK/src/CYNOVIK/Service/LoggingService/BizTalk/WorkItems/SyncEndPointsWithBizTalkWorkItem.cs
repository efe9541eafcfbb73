/*
 * Work item that, on each run, creates a new EndPointManager and syncs one log agent's endpoints
 * with BizTalk. It passes the agent's SyncEndPointsTracking setting and its LogAgentId, not the
 * LogAgentValueId used in the item's name. Core waits for this item's first run before adding the
 * agent's copy items.
 */
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Service;
using CYNOVIK.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Contracts;

namespace CYNOVIK.Service.LoggingService.BizTalk.WorkItems
{
    class SyncEndPointsWithBizTalkWorkItem : IMWorkItem
    {
        private LogAgent _logAgent;
        private IServiceSettings _settings;

        internal SyncEndPointsWithBizTalkWorkItem(double interval, string currentUser, LogAgent logAgent,
             ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            WorkItemName = string.Format("SyncEndPointsWithBizTalkWorkItem({0})", logAgent.LogAgentValueId);

            _settings = settings;
            _logAgent = logAgent;
        }

        protected override void Run()
        {
            var endPointHandler = new EndPointManager(_settings.ConnectionString, CurrentUser);
            endPointHandler.SyncEndPointsWithBizTalk(_logAgent.BizTalkLogAgent.SyncEndPointsTracking, (int)_logAgent.LogAgentId);
        }
    }
}
