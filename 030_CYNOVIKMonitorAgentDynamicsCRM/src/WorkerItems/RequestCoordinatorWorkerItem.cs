/*
 * Copies each watched CRM instance into the agent database. Run first reloads the settings through
 * the shared SourceManager, drops deleted instances from its active list, adds new ones and then
 * collects each active instance in turn. Collect must get the connection, instance row and version
 * first; licences, users, workflows, processing steps and runs then each sit in their own try
 * block, so a failure is logged and kept on the instance while the rest go on. The three Collect
 * helpers sync stored rows with CRM by id: update known, insert new, delete gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data;
using CYNOVIK.MonitorAgent.DynamicsCRM.Managers;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database;
using VALRITO.Libraries.Service.WorkItems.Base;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.WorkerItems
{
    /// <summary>
    /// Collects every configured CRM instance into the agent database: the instance row with its
    /// version and licences, its users and their logon audits, its workflows and processing steps
    /// and their runs. Each instance is marked updated (or given its error) for the Source, which
    /// reads the database only.
    /// </summary>
    public class RequestCoordinatorWorkerItem : WorkItem
    {
        private SourceManager _sourceManager;
        private ExtendedServiceSettings _settings;

        /// <summary>
        /// The settings object must be an ExtendedServiceSettings; any other type makes the cast
        /// throw InvalidCastException here.
        /// </summary>
        internal RequestCoordinatorWorkerItem(ref SourceManager sourceManager, double interval, string currentUser, ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings) : base(interval, currentUser, ref settings, null)
        {
            this.WorkItemName = "RequestCoordinatorWorkerItem";

            _sourceManager = sourceManager;
            _settings = (ExtendedServiceSettings)settings;
        }

        protected override void Run()
        {
            // Settings saved through the API are picked up here: new instances become active,
            // removed ones leave the Source.
            _sourceManager.Reload();

            // List.Remove compares with DynamicsCRMObject's default reference equality, not
            // DynamicsCRMObjectComparer, so only the very objects held in the active list are
            // removed; an entry not found there is ignored.
            List<DynamicsCRMObject> deleted = _sourceManager.GetDeletedServices();
            foreach (DynamicsCRMObject crm in deleted.ToList())
            {
                _sourceManager._activeDynamicsCRMObjects.Remove(crm);
            }
            _sourceManager.RemoveFromDeletedServices(deleted);

            List<DynamicsCRMObject> added = _sourceManager.GetNewServices();
            foreach (DynamicsCRMObject crm in added.ToList())
            {
                _sourceManager._activeDynamicsCRMObjects.Add(crm);
            }
            _sourceManager.RemoveFromNewServices(added);
            _sourceManager.GetUpdatedServicesAndReset();

            // The loop runs over a copy of the active list, and instances are collected one after
            // another on this thread, so a slow instance delays the rest.
            foreach (DynamicsCRMObject crm in _sourceManager._activeDynamicsCRMObjects.ToList())
            {
                Collect(crm);
            }
        }

        private void Collect(DynamicsCRMObject crm)
        {
            MainManager manager;
            try
            {
                DynamicsCrmConnectionManager connectionManager = new DynamicsCrmConnectionManager(crm);
                manager = new MainManager(ref connectionManager, _settings);

                // The instance row is keyed by organization Uri: it is looked up first and
                // inserted only when none exists, with the work item's user as creator and
                // changer.
                DbDynamicsInstance instance = manager.DynamicsInstancesDataAccess.SelectByUri(crm.OrganizationUri)
                    ?? manager.DynamicsInstancesDataAccess.Insert(new DbDynamicsInstance { Uri = crm.OrganizationUri, CreatedBy = CurrentUser, ChangedBy = CurrentUser });
                crm.DynamicsInstance = instance;

                string version = manager.GetVersion();
                crm.DynamicsInstance = manager.DynamicsInstancesDataAccess.UpdateVersion(instance, version, DateTimeOffset.UtcNow);
                crm.Version = version;
                crm.Error = null;
            }
            catch (Exception ex)
            {
                // Without a connection, instance row or version nothing else can be read: the
                // message goes to Error, the instance is still marked updated, and the return
                // skips every later step, whose error slots keep their old values.
                LogError(string.Format("Could not collect from the Dynamics CRM instance '{0}'", crm.Name), ex);
                crm.Error = ex.Message;
                crm.IsUpdated = true;
                return;
            }

            // From here each step has its own try block: a failure is logged and stored in that
            // step's WorkItemException slot with the current UTC time, success clears the slot,
            // and the next step runs either way.
            try
            {
                Models.Data.LicenseInformation license = manager.GetLicenseInformation();
                crm.DynamicsInstance = manager.DynamicsInstancesDataAccess.UpdateLicense(crm.DynamicsInstance, license.LicenseTypeId, license.AvailableCount, license.UsingCount, DateTimeOffset.UtcNow);
                crm.LicenseInformationError = null;
            }
            catch (Exception ex)
            {
                LogError(string.Format("Could not read the licences of '{0}'", crm.Name), ex);
                crm.LicenseInformationError = new WorkItemException(ex);
            }

            // Users are collected only when InactiveUserOptions exists and is enabled; otherwise
            // AuditLogUserLoginsError keeps whatever it last held.
            if (crm.InactiveUserOptions != null && crm.InactiveUserOptions.Enabled)
            {
                try
                {
                    CollectUsers(manager, crm);
                    crm.AuditLogUserLoginsError = null;
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Could not read the users and logons of '{0}'", crm.Name), ex);
                    crm.AuditLogUserLoginsError = new WorkItemException(ex);
                }
            }

            if (crm.WorkflowOptions != null && crm.WorkflowOptions.Enabled)
            {
                try
                {
                    CollectWorkflows(manager, crm);
                    crm.WorkflowsError = null;
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Could not read the workflows of '{0}'", crm.Name), ex);
                    crm.WorkflowsError = new WorkItemException(ex);
                }

                try
                {
                    CollectProcessingSteps(manager, crm);
                    crm.ProcessingStepsError = null;
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Could not read the processing steps of '{0}'", crm.Name), ex);
                    crm.ProcessingStepsError = new WorkItemException(ex);
                }

                try
                {
                    DateTimeOffset lastModifiedOn = manager.WorkflowHistoryDataAccess.SelectHistoryLastModifiedOn(crm.DynamicsInstance);
                    // The code treats MinValue from SelectHistoryLastModifiedOn as no run stored
                    // yet; then reading starts HistoryTimeSpan back, e.g. 14 days before now with
                    // the defaults, and firstRun is passed on.
                    bool firstRun = lastModifiedOn == DateTimeOffset.MinValue;
                    if (firstRun)
                    {
                        lastModifiedOn = DateTimeOffset.UtcNow.Subtract(crm.WorkflowOptions.HistoryTimeSpan);
                    }
                    manager.GetWorkFlowHistoryV2(this, crm.DynamicsInstance, lastModifiedOn, firstRun);
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Could not read the workflow runs of '{0}'", crm.Name), ex);
                    // Run-history failures share WorkflowsError, overwriting what the workflow
                    // step set just before.
                    crm.WorkflowsError = new WorkItemException(ex);
                }
            }

            // Reached whether or not the optional steps failed, so the instance is marked updated
            // with its error slots as they stand.
            crm.IsUpdated = true;
        }

        /// <summary>
        /// Users are added, changed and (when gone from CRM) deleted; logons are read from the last
        /// stored one, or from the history time span back on the first run.
        /// </summary>
        private void CollectUsers(MainManager manager, DynamicsCRMObject crm)
        {
            SystemUsersDataAccess da = manager.SystemUsersDataAccess;
            List<DbSystemUser> stored = da.SelectAll(crm.DynamicsInstance);
            List<DbSystemUser> current = manager.GetSystemUsers();

            foreach (DbSystemUser user in current)
            {
                // Users match by SystemUserId: a known id is updated, a new one inserted. Each Any
                // scans the stored list, so the cost grows with stored times current users.
                if (stored.Any(s => s.SystemUserId == user.SystemUserId))
                {
                    da.Update(crm.DynamicsInstance, user);
                }
                else
                {
                    da.Insert(crm.DynamicsInstance, user);
                }
            }
            // Stored users whose id is missing from CRM's list are deleted; an empty list from CRM
            // deletes every stored user of the instance.
            foreach (DbSystemUser user in stored.Where(s => !current.Any(c => c.SystemUserId == s.SystemUserId)))
            {
                da.Delete(crm.DynamicsInstance, user);
            }

            // Logons are read from the newest stored audit, but not from further back than
            // HistoryTimeSpan: with 14 days, a last audit 30 days ago gives a start 14 days ago,
            // one 2 hours ago gives a start 2 hours ago.
            DateTimeOffset from = da.SelectAuditLastCreatedOn(crm.DynamicsInstance);
            DateTimeOffset oldest = DateTimeOffset.UtcNow.Subtract(crm.InactiveUserOptions.HistoryTimeSpan);
            if (from < oldest)
            {
                from = oldest;
            }
            manager.GetCrmSystemUserAudits_Logins(this, crm.DynamicsInstance, from);
        }

        /// <summary>
        /// Same sync as users, keyed by WorkflowId; CRM's workflows, read with the instance's
        /// WorkflowOptions, are wrapped in DbWorkflow rows before comparing, so an empty result
        /// deletes every stored workflow.
        /// </summary>
        private void CollectWorkflows(MainManager manager, DynamicsCRMObject crm)
        {
            WorkflowDataAccess da = manager.WorkflowDataAccess;
            List<DbWorkflow> stored = da.SelectAll(crm.DynamicsInstance);
            List<DbWorkflow> current = manager.GetWorkflows(crm.WorkflowOptions).Select(w => new DbWorkflow(w)).ToList();

            foreach (DbWorkflow workflow in current)
            {
                if (stored.Any(s => s.WorkflowId == workflow.WorkflowId))
                {
                    da.Update(crm.DynamicsInstance, workflow);
                }
                else
                {
                    da.Insert(crm.DynamicsInstance, workflow);
                }
            }
            foreach (DbWorkflow workflow in stored.Where(s => !current.Any(c => c.WorkflowId == s.WorkflowId)))
            {
                da.Delete(crm.DynamicsInstance, workflow);
            }
        }

        /// <summary>
        /// Same sync keyed by ProcessingStepId, with rows built from what GetSolutions returns for
        /// the instance's WorkflowOptions.
        /// </summary>
        private void CollectProcessingSteps(MainManager manager, DynamicsCRMObject crm)
        {
            ProcessingStepDataAccess da = manager.ProcessingStepDataAccess;
            List<DbProcessingStep> stored = da.SelectAll(crm.DynamicsInstance);
            List<DbProcessingStep> current = manager.GetSolutions(crm.WorkflowOptions).Select(p => new DbProcessingStep(p)).ToList();

            foreach (DbProcessingStep step in current)
            {
                if (stored.Any(s => s.ProcessingStepId == step.ProcessingStepId))
                {
                    da.Update(crm.DynamicsInstance, step);
                }
                else
                {
                    da.Insert(crm.DynamicsInstance, step);
                }
            }
            foreach (DbProcessingStep step in stored.Where(s => !current.Any(c => c.ProcessingStepId == s.ProcessingStepId)))
            {
                da.Delete(crm.DynamicsInstance, step);
            }
        }
    }
}
