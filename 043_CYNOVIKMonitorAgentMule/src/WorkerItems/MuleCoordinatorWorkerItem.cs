using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.MonitorAgents.WorkerItems;
using CYNOVIK.MonitorAgent.Mule.Helpers;
using CYNOVIK.MonitorAgent.Mule.Models;
using CYNOVIK.MonitorAgent.Mule.Models.Data;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.Mule.WorkerItems
{
    /// <summary>
    /// The coordinator that runs the periodic job for this agent. The work itself happens entirely
    /// in the base class.
    /// </summary>
    public sealed partial class MuleCoordinatorWorkerItem : MonitorAgentCoordinatorWorkerItem
    {

        // The constructor, and the run that keeps one MuleWorkerItem per server, are in
        // MuleCoordinatorWorkerItem.MuleWorkerItems.cs.

        protected override void runWorkItem(WorkItem item, ref List<WorkItemError> exceptions)
        {
            // Only passes the call to the base class. This is the place to add any monitoring
            // specific to this agent, either before or after the base run.
            base.runWorkItem(item, ref exceptions);
        }
    }
}
