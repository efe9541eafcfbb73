using System;
using System.Collections.Generic;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;

namespace CYNOVIK.Libraries.MonitorAgents.WorkerItems
{
    /// <summary>
    /// A work item that keeps other work items of its agent on the controller it runs on (the
    /// agent decides which in its Run) and can run one of them at once through runWorkItem, which
    /// an agent may override to add its own checks around the run.
    /// </summary>
    public abstract class MonitorAgentCoordinatorWorkerItem : WorkItem
    {
        protected MonitorAgentCoordinatorWorkerItem(double interval, string currentUser, ref IServiceSettings settings, string workItemName)
            : base(interval, currentUser, ref settings, workItemName)
        {
        }

        /// <summary>
        /// Runs the item now; a failure to do so is added to exceptions and logged, not thrown.
        /// </summary>
        protected virtual void runWorkItem(WorkItem item, ref List<WorkItemError> exceptions)
        {
            try
            {
                item.RunNow();
            }
            catch (Exception ex)
            {
                exceptions.Add(new WorkItemError(item, ex));
                LogError(string.Format("{0} could not run {1}", WorkItemName, item.WorkItemName), ex);
            }
        }
    }
}
