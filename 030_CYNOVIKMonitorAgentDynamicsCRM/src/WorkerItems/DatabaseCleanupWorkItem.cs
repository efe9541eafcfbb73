/*
 * Periodic work item that prunes audit and workflow-history data in the monitor agent database for
 * each configured Dynamics CRM online instance. Run pauses the other work items, checks each
 * instance's newest record dates, runs the cleanups that pass the check, then resumes the others.
 */
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using System;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.WorkerItems
{
    public partial class DatabaseCleanupWorkItem : WorkItem
    {
        internal DatabaseCleanupWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings) : base(interval, currentUser, ref settings, null)
        {
            this.WorkItemName = "DatabaseCleanupWorkItem";

            _sourceManager = sourceManager;
            _settings = (ExtendedServiceSettings)settings;
        }

        protected override void Run()
        {
            try
            {
                // Pausing lets the cleanup run alone; the empty catch swallows any failure, so
                // ResumeAllExcept at the end is still reached.
                workItemController.PauseAllExcept(this);

                WorkflowHistoryDataAccess workflowDa = new WorkflowHistoryDataAccess(_settings.MonitorAgentConnectionString);
                SystemUsersDataAccess systemUserDa = new SystemUsersDataAccess(_settings.MonitorAgentConnectionString);

                foreach (DynamicsCRMObject dynamicCrm in _settings.DynamicCRMOnlines)
                {
                    DateTimeOffset lastAuditCreatedOn = systemUserDa.SelectAuditLastCreatedOn(dynamicCrm.DynamicsInstance);
                    // The cleanup runs only when the newest audit record is later than 14 days
                    // before now, so a newest record 20 days old skips it.
                    if (lastAuditCreatedOn > DateTimeOffset.UtcNow.AddDays(-14))
                    {
                        systemUserDa.CleanupAudit(dynamicCrm.DynamicsInstance, dynamicCrm.InactiveUserOptions.HistoryTimeSpan);
                    }

                    DateTimeOffset lastHistoryModifiedOn = workflowDa.SelectHistoryLastModifiedOn(dynamicCrm.DynamicsInstance);
                    // Workflow history uses the same 14-day check but keeps the span set in the
                    // workflow options.
                    if (lastHistoryModifiedOn > DateTimeOffset.UtcNow.AddDays(-14))
                    {
                        workflowDa.Cleanup(dynamicCrm.DynamicsInstance, dynamicCrm.WorkflowOptions.HistoryTimeSpan);
                    }
                }
            }
            catch
            {
            }

            workItemController.ResumeAllExcept(this);
        }
    }
}
