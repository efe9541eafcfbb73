using System;
using VALRITO.Libraries.Service.WorkItems.Base;

namespace CYNOVIK.Libraries.MonitorAgents.WorkerItems
{
    /// <summary>
    /// A failure of one work item during a coordinator's run.
    /// </summary>
    public class WorkItemError
    {
        public WorkItemError(WorkItem workItem, Exception exception)
        {
            WorkItem = workItem;
            Exception = exception;
        }

        public WorkItem WorkItem { get; private set; }

        public Exception Exception { get; private set; }
    }
}
