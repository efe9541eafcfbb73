/*
 * Reads data from a Dynamics CRM organization through one CrmServiceClient and either returns it
 * as model lists or writes it in pages into the monitor database. The constructor has to succeed
 * first: it opens the CRM connection from the inherited connection string, then builds the
 * data-access objects from the settings' monitor connection string. The incremental readers for
 * login audits and async-operation history share one pattern. Each loop checks the work item for
 * cancellation, fills a table-valued DataTable from one page of results, and writes it before
 * asking for the next page. The solution and history readers fan work out to thread-pool tasks
 * that reuse the caller's Windows identity and merge the results into dictionaries keyed by id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Newtonsoft.Json;
using System.Diagnostics;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Managers
{
    /// <summary>
    /// Holds a single CrmServiceClient and five data-access objects for the lifetime of the
    /// instance, so all queries from one manager share one CRM connection.
    /// </summary>
    public class MainManager : _BaseManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("Main Manager");
        /// <summary>
        /// Created only when the inherited connection string is non-empty. Otherwise it stays null,
        /// and every query method below would then fail on first use.
        /// </summary>
        private CrmServiceClient _serviceProxy;
        private ExtendedServiceSettings _settings;
        public DynamicsInstancesDataAccess DynamicsInstancesDataAccess { get; internal set; }
        public SystemUsersDataAccess SystemUsersDataAccess { get; internal set; }
        public WorkflowDataAccess WorkflowDataAccess { get; internal set; }
        public ProcessingStepDataAccess ProcessingStepDataAccess { get; internal set; }
        public WorkflowHistoryDataAccess WorkflowHistoryDataAccess { get; internal set; }

        /// <summary>
        /// Connects to CRM before storing the settings, so a failed connection throws out of the
        /// constructor before any data-access object exists.
        /// </summary>
        public MainManager(ref DynamicsCrmConnectionManager dynamicsCrmManagerManager, ExtendedServiceSettings settings)
            : base(ref dynamicsCrmManagerManager)
        {
            CreateServiceProxy();
            CreateSettings(settings);
        }

        private void CreateServiceProxy()
        {
            // A null or empty connection string skips the connection entirely instead of failing
            // here.
            if (!string.IsNullOrEmpty(_connectionString))
            {
                _serviceProxy = new CrmServiceClient(_connectionString);

                // The client reports connection failures through LastCrmError rather than by
                // throwing, so a non-blank error is turned into an exception that carries
                // LastCrmException as its inner exception.
                if (!string.IsNullOrWhiteSpace(_serviceProxy.LastCrmError))
                {
                    log.Error(string.Format("Could not connect. {0}", _serviceProxy.LastCrmError), _serviceProxy.LastCrmException);
                    throw new Exception(string.Format("Could not connect. {0}", _serviceProxy.LastCrmError), _serviceProxy.LastCrmException);
                }
            }
        }

        /// <summary>
        /// Every data-access object gets the same MonitorAgentConnectionString, so all of them
        /// write to one monitor database.
        /// </summary>
        private void CreateSettings(ExtendedServiceSettings settings)
        {
            _settings = settings;
            DynamicsInstancesDataAccess = new DynamicsInstancesDataAccess(settings.MonitorAgentConnectionString);
            SystemUsersDataAccess = new SystemUsersDataAccess(settings.MonitorAgentConnectionString);
            WorkflowDataAccess = new WorkflowDataAccess(settings.MonitorAgentConnectionString);
            ProcessingStepDataAccess = new ProcessingStepDataAccess(settings.MonitorAgentConnectionString);
            WorkflowHistoryDataAccess = new WorkflowHistoryDataAccess(settings.MonitorAgentConnectionString);
        }

        /// <summary>
        /// Makes two separate Execute round trips, one for the deployment license type and one for
        /// the seat counts, and copies the fields into a new LicenseInformation.
        /// </summary>
        public Models.Data.LicenseInformation GetLicenseInformation()
        {
            Models.Data.LicenseInformation result = new Models.Data.LicenseInformation();

            //License Type
            RetrieveDeploymentLicenseTypeResponse licenseType = (RetrieveDeploymentLicenseTypeResponse)_serviceProxy.Execute(new RetrieveDeploymentLicenseTypeRequest());
            result.LicenseTypeId = licenseType.licenseType;

            //Seat count
            RetrieveLicenseInfoResponse licenseCount = (RetrieveLicenseInfoResponse)_serviceProxy.Execute(new RetrieveLicenseInfoRequest());
            // AvailableCount comes straight from the response, while UsingCount is taken from
            // GrantedLicenseCount.
            result.AvailableCount = licenseCount.AvailableCount;
            result.UsingCount = licenseCount.GrantedLicenseCount;

            return result;
        }

        /// <summary>
        /// Returns the organization version string exactly as the RetrieveVersion message reports
        /// it.
        /// </summary>
        internal string GetVersion()
        {
            RetrieveVersionResponse version = (RetrieveVersionResponse)_serviceProxy.Execute(new RetrieveVersionRequest());
            return version.Version;
        }

        #region SystemUserAudits

        /// <summary>
        /// Streams audit records created at or after fromDateTime into the monitor database page by
        /// page instead of collecting them in memory. workItem may be null, in which case the loop
        /// cannot be cancelled.
        /// </summary>
        public List<DbSystemUserAudit> GetCrmSystemUserAudits_Logins(WorkItem workItem, DbDynamicsInstance dynamicsInstance, DateTimeOffset fromDateTime)
        {
            List<DbSystemUserAudit> result = new List<DbSystemUserAudit>();

            QueryExpression query = new QueryExpression("audit")
            {
                ColumnSet = new ColumnSet("objectid", "createdon", "operation", "action", "userid"),
                Criteria = new FilterExpression(LogicalOperator.And)
            };


            query.Criteria.AddCondition("action", ConditionOperator.In, 112, 113, 65, 64); //UserAccessAuditStateCreate (Actually: UserAuthenticationSuccess = 112), UserAccessAuditStateUpdate, UserAccessAuditStateAccessAudit (Actually: UserAccessDenied = 65, UserAuthenticationFailed = 64)
            // Sorting ascending by createdon makes each page continue where the last one stopped,
            // so an interrupted run has stored the oldest records first.
            query.AddOrder("createdon", OrderType.Ascending);
            // The DateTimeOffset is converted to UTC before the comparison, so callers may pass
            // any offset.
            query.Criteria.AddCondition("createdon", ConditionOperator.GreaterEqual, fromDateTime.UtcDateTime);
            query.Criteria.AddCondition("operation", ConditionOperator.Equal, 4); //Operation 4 Succeeded only
            // Pages of 2000 combined with the 50-page cap below limit one call to 100,000 audit
            // rows.
            query.PageInfo = new PagingInfo
            {
                Count = 2000,
                PageNumber = 1,
                PagingCookie = null
            };

            // Each pass fetches one page, stores it, and then either moves the paging cookie
            // forward or stops.
            while (true)
            {
                // Cancellation is checked before each page request. Pages that were already
                // inserted stay in the database when the loop stops here.
                if (workItem != null && (workItem.State == WorkItemState.Cancelling || workItem.State == WorkItemState.CloseAndInactive))
                {
                    break;
                }

                // A fresh table for each page means every InsertAudits call writes only that
                // page's rows.
                DataTable table = SystemUsersDataAccess.CreateSystemUserAuditTableType();
                EntityCollection entityCollection = _serviceProxy.RetrieveMultiple(query);

                if (entityCollection.Entities != null)
                {
                    foreach (Audit audit in entityCollection.Entities)
                    {
                        table.Rows.Add(SystemUsersDataAccess.CreateDataRowFromSystemUserAudit(
                            table,
                            dynamicsInstance.DynamicsInstanceId,
                            new DbSystemUserAudit
                            {
                                SystemUsersAuditId = audit.Id,
                                SystemUserId_Internal = audit.ObjectId.Id,
                                CreatedOn = audit.CreatedOn.Value,
                                Action = audit.Action.Value,
                                Operation = audit.Operation.Value,
                                LogText = null,
                                SystemUser = new DbSystemUser
                                {
                                    FullName = audit.ObjectId.Name,
                                    SystemUserId = audit.ObjectId.Id,
                                }
                            }
                        ));
                    }
                }

                // The next page is fetched only while CRM reports more records and fewer than 50
                // pages have been read. Example: after page 50 the else branch stores that page
                // and stops, even if MoreRecords is still true.
                if (entityCollection.MoreRecords && query.PageInfo.PageNumber < 50)
                {
                    SystemUsersDataAccess.InsertAudits(dynamicsInstance, table);
                    query.PageInfo.PageNumber++;
                    query.PageInfo.PagingCookie = entityCollection.PagingCookie;
                }
                else
                {
                    // The final page is written only when it has rows, which avoids an empty
                    // insert when the last page comes back empty.
                    if (table.Rows.Count > 0)
                    {
                        SystemUsersDataAccess.InsertAudits(dynamicsInstance, table);
                    }
                    break;
                }
            }
            return result;
        }
        #endregion

        #region Workflows
        /// <summary>
        /// Lists the workflows that carry the solution id below and maps each one to a Workflow
        /// model. Only the first page of RetrieveMultiple is read, and workflowOptions plays no
        /// part in the query.
        /// </summary>
        public List<Models.Data.Workflow> GetWorkflows(WorkflowOptions workflowOptions)
        {
            var result = new List<Models.Data.Workflow>();

            QueryExpression createdWiths = new QueryExpression("workflow")
            {
                ColumnSet = new ColumnSet("createdon", "name", "description", "statecode", "category", "workflowid", "activeworkflowid")
            };

            //Determine Workflow Solution //{FD140AAE-4DF4-11DD-BD17-0019B9312238} = SYSTEM
            ConditionExpression solutionCondition = new ConditionExpression(
                "solutionid", ConditionOperator.Equal, Guid.Parse("{FD140AAE-4DF4-11DD-BD17-0019B9312238}"));
            // The solution condition sits in a child filter of the query's top-level criteria
            // rather than directly on them.
            FilterExpression filter = new FilterExpression();
            filter.Conditions.Add(solutionCondition);
            createdWiths.Criteria.AddFilter(filter);


            EntityCollection results = _serviceProxy.RetrieveMultiple(createdWiths);


            foreach (Workflow workflow in results.Entities)
            {
                // A missing statecode becomes State -1. ActiveWorkflowId is null when the workflow
                // has no active workflow reference.
                Models.Data.Workflow r = new Models.Data.Workflow
                {
                    Id = workflow.WorkflowId.Value,
                    Name = workflow.Name,
                    State = workflow.StateCode == null ? -1 : (int)workflow.StateCode,
                    Category = (Models.Data.WorkflowCategory)workflow.Category.Value,
                    Created = workflow.CreatedOn.Value,
                    Description = workflow.Description,
                    ActiveWorkflowId = workflow.ActiveWorkflowId != null ? workflow.ActiveWorkflowId.Id : (Guid?)null
                };
                result.Add(r);
            }
            return result;
        }

        /// <summary>
        /// Starts one history task per distinct non-null ActiveWorkflowId, waits for all of them,
        /// and returns the histories keyed by that id.
        /// </summary>
        private async Task<Dictionary<Guid, List<Models.Data.WorkflowHistory>>> AsyncGetWorkflowsHistory(WorkflowOptions workflowOptions, List<Models.Data.Workflow> result)
        {
            var historyTasks = new List<Task<KeyValuePair<Guid, List<Models.Data.WorkflowHistory>>>>();

            // Distinct keeps duplicate ids out, which matters because Dictionary.Add below throws
            // on a repeated key.
            foreach (Guid? activeWorkflowId in result.Select(w => w.ActiveWorkflowId).Distinct())
            {
                if (activeWorkflowId.HasValue)
                {
                    historyTasks.Add(AsyncGetWorkFlowHistory(workflowOptions, activeWorkflowId.Value));
                }
            }

            // If any task faulted, awaiting WhenAll throws, so the dictionary is built only when
            // every task succeeded.
            await Task.WhenAll(historyTasks);

            var workflowHistory = new Dictionary<Guid, List<Models.Data.WorkflowHistory>>();
            foreach (var history in historyTasks)
            {
                var kvp = history.Result;
                workflowHistory.Add(kvp.Key, kvp.Value);
            }
            return workflowHistory;
        }

        /// <summary>
        /// Runs GetWorkFlowHistory for one workflow activation id on a thread-pool task and pairs
        /// the result with that id.
        /// </summary>
        private Task<KeyValuePair<Guid, List<Models.Data.WorkflowHistory>>> AsyncGetWorkFlowHistory(WorkflowOptions workflowOptions, Guid workflowId)
        {
            // The identity is captured on the calling thread because GetCurrent on a pool thread
            // could return the process identity instead. Impersonating it inside the task makes
            // the query run as the caller.
            var impersonatedUser = WindowsIdentity.GetCurrent();
            var history = Task<KeyValuePair<Guid, List<Models.Data.WorkflowHistory>>>.Factory.StartNew(() =>
            {
                using (impersonatedUser.Impersonate())
                {
                    return new KeyValuePair<Guid, List<Models.Data.WorkflowHistory>>(workflowId, GetWorkFlowHistory(workflowOptions, workflowId: workflowId));
                }
            });
            return history;
        }
        #endregion

        #region Plugin Flows
        /// <summary>
        /// Lists visible managed solutions, loads the processing steps of each solution in
        /// parallel, and flattens them into one list. The call blocks until every per-solution task
        /// is done.
        /// </summary>
        public List<Models.Data.ProcessingStep> GetSolutions(WorkflowOptions workflowOptions)
        {
            List<Models.Data.ProcessingStep> result = new List<Models.Data.ProcessingStep>();
            QueryExpression solutionQuery = new QueryExpression("solution")
            {
                ColumnSet = new ColumnSet("solutionid", "uniquename")
            };

            // Both conditions are joined with And, so a solution must be visible and managed to be
            // included.
            ConditionExpression visibilityCondition = new ConditionExpression("isvisible", ConditionOperator.Equal, true);
            ConditionExpression managedCondition = new ConditionExpression("ismanaged", ConditionOperator.Equal, true);
            FilterExpression filter = new FilterExpression
            {
                FilterOperator = LogicalOperator.And
            };
            filter.Conditions.Add(visibilityCondition);
            filter.Conditions.Add(managedCondition);

            solutionQuery.Criteria.AddFilter(filter);

            EntityCollection solutionsEntityCollection = _serviceProxy.RetrieveMultiple(solutionQuery);
            Dictionary<Guid, string> solutions = new Dictionary<Guid, string>();
            // Solutions are added in order of unique name. Solution ids are unique, so the Add
            // calls do not collide.
            foreach (Solution solution in solutionsEntityCollection.Entities.OrderBy(k => ((Solution)k).UniqueName))
            {
                solutions.Add(solution.SolutionId.Value, solution.UniqueName);
            }

            var t = AsyncGetSolutions(workflowOptions, solutions);

            // Reading Result blocks this thread until all per-solution tasks finish. A faulted
            // task surfaces here as an AggregateException.
            var processingStepHistory = t.Result;
            foreach (var history in processingStepHistory)
            {
                result.AddRange(history.Value);
            }
            System.Collections.Generic.List<Models.Data.ProcessingStep> to = result;
            return to;
        }

        /// <summary>
        /// Starts GetPluginFlows for every solution at once, with no limit on how many run
        /// together, then merges the results by solution id.
        /// </summary>
        private async Task<Dictionary<Guid, List<Models.Data.ProcessingStep>>> AsyncGetSolutions(WorkflowOptions workflowOptions, Dictionary<Guid, string> solutions)
        {
            var solutionTasks = new List<Task<KeyValuePair<Guid, List<Models.Data.ProcessingStep>>>>();

            foreach (KeyValuePair<Guid, string> solution in solutions)
            {
                solutionTasks.Add(AsyncGetPluginFlows(workflowOptions, solution.Key, solution.Value));
            }

            await Task.WhenAll(solutionTasks);

            var solutionHistory = new Dictionary<Guid, List<Models.Data.ProcessingStep>>();
            foreach (var history in solutionTasks)
            {
                var kvp = history.Result;
                solutionHistory.Add(kvp.Key, kvp.Value);
            }

            return solutionHistory;
        }

        /// <summary>
        /// Wraps GetPluginFlows in a pool task that runs under the caller's Windows identity and
        /// writes start and end lines with the elapsed milliseconds to the console.
        /// </summary>
        private Task<KeyValuePair<Guid, List<Models.Data.ProcessingStep>>> AsyncGetPluginFlows(WorkflowOptions workflowOptions, Guid solutionId, string solutionName)
        {
            var impersonatedUser = WindowsIdentity.GetCurrent();
            var history = Task<KeyValuePair<Guid, List<Models.Data.ProcessingStep>>>.Factory.StartNew(() =>
            {
                using (impersonatedUser.Impersonate())
                {
                    var stopwatch = new Stopwatch();
                    stopwatch.Start();
                    // Console lines are prefixed with the organization URI so that output from
                    // several organizations running at the same time can be told apart.
                    Console.WriteLine($"{_dynamicsCrmManagerManager.OrganizationUri} Start:" + solutionName);
                    KeyValuePair<Guid, List<Models.Data.ProcessingStep>> result = new KeyValuePair<Guid, List<Models.Data.ProcessingStep>>(solutionId, GetPluginFlows(workflowOptions, solutionId, solutionName));
                    Console.WriteLine($"{_dynamicsCrmManagerManager.OrganizationUri} End  :" + solutionName + " {0} ms", stopwatch.Elapsed.TotalMilliseconds);

                    return result;
                }
            });
            return history;
        }

        /// <summary>
        /// Returns the processing steps of one solution, ordered by name and tagged with that
        /// solution's id and name. Only the first page of results is read.
        /// </summary>
        private List<Models.Data.ProcessingStep> GetPluginFlows(WorkflowOptions workflowOptions, Guid solutionId, string solutionName)
        {
            var result = new List<Models.Data.ProcessingStep>();

            QueryExpression createdWiths = new QueryExpression("sdkmessageprocessingstep")
            {
                ColumnSet = new ColumnSet("createdon", "name", "description", "statecode", "introducedversion", "mode")
            };

            ConditionExpression condition = new ConditionExpression("solutionid", ConditionOperator.Equal, solutionId);
            FilterExpression filter = new FilterExpression();
            filter.Conditions.Add(condition);
            createdWiths.Criteria.AddFilter(filter);

            EntityCollection results = _serviceProxy.RetrieveMultiple(createdWiths);

            int stepCount = 0;

            foreach (SdkMessageProcessingStep processingStep in results.Entities.OrderBy(k => ((SdkMessageProcessingStep)k).Name))
            {
                stepCount++;
                // Enabled is true only when statecode is present and equals Enabled.
                // IsAsynchronous is true only when mode matches the Asynchronous value.
                Models.Data.ProcessingStep r = new Models.Data.ProcessingStep
                {
                    SolutionId = solutionId,
                    SolutionName = solutionName,
                    Name = processingStep.Name,
                    Created = processingStep.CreatedOn.Value,
                    Description = processingStep.Description,
                    Enabled = processingStep.StateCode == null ? false : processingStep.StateCode == SdkMessageProcessingStepState.Enabled ? true : false,
                    Version = processingStep.IntroducedVersion,
                    IsAsynchronous = processingStep.Mode.Value == (int)SdkMessageProcessingStepMode.Asynchronous ? true : false,
                    ProcessingStepId = processingStep.SdkMessageProcessingStepId.Value
                };
                result.Add(r);
            }

            return result;
        }

        /// <summary>
        /// Fetches history for each distinct processing step in batches of at most 10 running
        /// tasks. Before it starts the next batch, it blocks on a CountdownEvent until all 10 tasks
        /// of the current batch have signalled.
        /// </summary>
        private async Task<Dictionary<Guid, List<Models.Data.WorkflowHistory>>> AsyncGetPluginFlowsHistory(WorkflowOptions workflowOptions, List<Models.Data.ProcessingStep> result, string solutionName)
        {
            var historyTasks = new List<Task<KeyValuePair<Guid, List<Models.Data.WorkflowHistory>>>>();

            // The distinct query is enumerated twice, once by Count and once by the foreach, and
            // both passes give the same ids.
            var processingStepIds = result.Select(w => w.ProcessingStepId).Distinct();
            int processingStepIdsCount = processingStepIds.Count();

            int processingStepIdsCountStart = processingStepIdsCount;
            CountdownEvent counterGetHistory;
            // The countdown is primed for the first batch, and processingStepIdsCount then holds
            // how many ids remain after it. Example with 23 ids: the count is 10 and 13 remain;
            // after the first batch it is reset to 10 and 3 remain; after the second it is reset
            // to 3 and 0 remain.
            if (processingStepIdsCount > 10)
            {
                counterGetHistory = new CountdownEvent(10);
                processingStepIdsCount = processingStepIdsCount - 10;
            }
            else
            {
                counterGetHistory = new CountdownEvent(processingStepIdsCount);
                processingStepIdsCount = 0;
            }

            int i = 0;

            // Each task receives its slot number i (0 to 9), which staggers its start within the
            // batch.
            foreach (Guid processingStepId in processingStepIds)
            {
                historyTasks.Add(AsyncGetHistory(i, workflowOptions, processingStepId, counterGetHistory, solutionName));

                i++;


                // After every tenth task, the loop waits for that batch and rearms the countdown
                // for the next one. With exactly 10 or 20 ids, the final reset is to 0, and no
                // further task uses it.
                if (i == 10)
                {
                    counterGetHistory.Wait();
                    i = 0;
                    if (processingStepIdsCount > 10)
                    {
                        counterGetHistory.Reset(10);
                        processingStepIdsCount = processingStepIdsCount - 10;
                    }
                    else
                    {
                        counterGetHistory.Reset(processingStepIdsCount);
                        processingStepIdsCount = 0;
                    }
                }
            }


            // The last partial batch is never waited on through the countdown. WhenAll covers it
            // and every earlier task, and it rethrows any task exception.
            await Task.WhenAll(historyTasks);

            var processingStepHistory = new Dictionary<Guid, List<Models.Data.WorkflowHistory>>();
            foreach (var history in historyTasks)
            {
                var kvp = history.Result;
                processingStepHistory.Add(kvp.Key, kvp.Value);
            }
            return processingStepHistory;
        }

        /// <summary>
        /// Runs the history query for one processing step on a pool task after a delay based on its
        /// slot. The task signals the batch countdown when it finishes.
        /// </summary>
        private Task<KeyValuePair<Guid, List<Models.Data.WorkflowHistory>>> AsyncGetHistory(int i, WorkflowOptions workflowOptions, Guid processingStepId, CountdownEvent counterGetHistory, string solutionName)
        {
            var history = Task<KeyValuePair<Guid, List<Models.Data.WorkflowHistory>>>.Factory.StartNew(() =>
            {
                try
                {
                    // Slot i waits i × 500 ms, so the tasks of a batch start between 0 and 4.5
                    // seconds apart instead of hitting CRM all at once.
                    Thread.Sleep(i * 500);

                    var stopwatch = new Stopwatch();
                    stopwatch.Start();
                    Console.WriteLine($"{_dynamicsCrmManagerManager.OrganizationUri} MidS : " + solutionName + " {0}", processingStepId);
                    var result = GetWorkFlowHistory(workflowOptions, sdkMessageProcessingStepId: processingStepId);
                    var kvp = new KeyValuePair<Guid, List<Models.Data.WorkflowHistory>>(processingStepId, result);

                    Console.WriteLine($"{_dynamicsCrmManagerManager.OrganizationUri} MidE : " + solutionName + " {0} {1} ms", processingStepId, stopwatch.Elapsed.TotalMilliseconds);
                    Console.ResetColor();
                    return kvp;
                }
                finally
                {
                    // Every task must signal exactly once, or Wait above never returns. The signal
                    // sits in finally, so a task whose query throws signals too and its exception
                    // reaches the caller through Task.WhenAll.
                    counterGetHistory.Signal();
                }
            });
            return history;
        }

        /// <summary>
        /// Reads the most recent async operations for a workflow activation id, a processing step
        /// id, or both, when both are supplied. Only one page is read, so the list holds at most
        /// the page size, newest first.
        /// </summary>
        private List<Models.Data.WorkflowHistory> GetWorkFlowHistory(
            WorkflowOptions workflowOptions,
            Guid? workflowId = null,
            Guid? sdkMessageProcessingStepId = null)
        {
            var results = new List<Models.Data.WorkflowHistory>();

            var queryExpression = new QueryExpression("asyncoperation")
            {
                Criteria = new FilterExpression(LogicalOperator.And)
            };

            // A HistorySize of zero or less falls back to 100. Example: HistorySize 0 gives one
            // page of 100 records.
            queryExpression.PageInfo = new PagingInfo
            {
                Count = workflowOptions.HistorySize > 0 ? workflowOptions.HistorySize : 100,
                PageNumber = 1
            };
            // Ordering by createdon descending makes the single page hold the newest records
            // instead of the oldest.
            queryExpression.AddOrder("createdon", OrderType.Descending);

            queryExpression.ColumnSet = new ColumnSet("startedon", "createdon", "modifiedon", "completedon", "statecode", "statuscode",
                                                        "primaryentitytype", "regardingobjectid", "friendlymessage", "message");

            // Each id that is supplied adds an And condition. With neither id, the query is
            // limited only by the time window.
            if (workflowId.HasValue)
            {
                queryExpression.Criteria.AddCondition("workflowactivationid", ConditionOperator.Equal, workflowId.Value);
            }
            if (sdkMessageProcessingStepId.HasValue)
            {
                queryExpression.Criteria.AddCondition("owningextensionid", ConditionOperator.Equal, sdkMessageProcessingStepId.Value);
            }

            // A HistoryTimeSpan under one minute, including zero, applies no time filter. Longer
            // spans keep only operations created after local now minus the span.
            if (workflowOptions.HistoryTimeSpan.TotalMinutes >= 1)
            {
                queryExpression.Criteria.AddCondition("createdon", ConditionOperator.GreaterThan, DateTime.Now.Subtract(workflowOptions.HistoryTimeSpan));
            }

            var entityCollection = _serviceProxy.RetrieveMultiple(queryExpression);
            foreach (AsyncOperation asychOperaton in entityCollection.Entities.OrderByDescending(k => ((AsyncOperation)k).CreatedOn))
            {
                // A missing statecode stays null instead of being cast, so OperationState can be
                // null in the model.
                int? operationState = null;
                if (asychOperaton.StateCode != null)
                {
                    operationState = (int)asychOperaton.StateCode;
                }

                // When there is no regarding object, the regarding fields become an empty string
                // and Guid.Empty instead of null.
                var operation = new Models.Data.WorkflowHistory
                {
                    /* Dates */
                    StartedOn = asychOperaton.StartedOn,

                    /* Related info */
                    RegardingEntityType = asychOperaton.RegardingObjectId != null ? asychOperaton.RegardingObjectId.LogicalName : "",
                    RegardingObjectName = asychOperaton.RegardingObjectId != null ? asychOperaton.RegardingObjectId.Name : "",
                    RegardingObjectId = asychOperaton.RegardingObjectId != null ? asychOperaton.RegardingObjectId.Id : Guid.Empty,

                    CreatedOn = asychOperaton.CreatedOn.Value,
                    ModifiedOn = asychOperaton.ModifiedOn,
                    CompletedOn = asychOperaton.CompletedOn,

                    /* Status info */
                    OperationState = (Models.Data.WorkflowOperationState?)operationState,
                    Status = (Models.Data.WorkflowStatus)asychOperaton.StatusCode.Value,
                    FriendlyMessage = asychOperaton.FriendlyMessage,
                    Message = asychOperaton.Message
                };
                results.Add(operation);
            }
            return results;
        }

        /// <summary>
        /// Incrementally copies async operations modified after lastModifiedOn that belong to a
        /// workflow or a processing step into the monitor database, one page of up to 5000 rows at
        /// a time. workItem must not be null, because its state is read directly.
        /// </summary>
        public void GetWorkFlowHistoryV2(
            WorkItem workItem,
            DbDynamicsInstance dynamicsInstance,
            DateTimeOffset lastModifiedOn,
            bool firstRun)
        {
            var queryExpression = new QueryExpression("asyncoperation")
            {
                Criteria = new FilterExpression(LogicalOperator.And)
            };

            // Pages of 5000 with the 50-page cap allow up to 250,000 rows per call. When firstRun
            // is true, only the first page is read and stored.
            queryExpression.PageInfo = new PagingInfo
            {
                Count = 5000,
                PageNumber = 1,
                PagingCookie = null
            };
            // Ascending modifiedon order means the stored rows advance in modification order, so a
            // later call can start from the newest modifiedon already stored.
            queryExpression.AddOrder("modifiedon", OrderType.Ascending);

            queryExpression.ColumnSet = new ColumnSet(
                "startedon",
                "workflowactivationid",
                "owningextensionid",
                "createdon",
                "completedon",
                "modifiedon",
                "statecode",
                "statuscode",
                "primaryentitytype",
                "regardingobjectid",
                "friendlymessage",
                "message"
            );

            // The comparison is strict, so a record whose modifiedon equals lastModifiedOn exactly
            // is not read again.
            queryExpression.Criteria.AddCondition("modifiedon", ConditionOperator.GreaterThan, lastModifiedOn.UtcDateTime);

            // The Or group keeps only operations that have a workflow activation id or an owning
            // extension id. Because it is added to the And criteria, both the time condition and
            // this group must hold.
            var segregateExpression = new FilterExpression(LogicalOperator.Or);
            segregateExpression.AddCondition("workflowactivationid", ConditionOperator.NotNull); //Workflows
            segregateExpression.AddCondition("owningextensionid", ConditionOperator.NotNull); //Steps

            queryExpression.Criteria.Filters.Add(segregateExpression);

            while (true)
            {
                // Cancellation is checked before each page. Rows from pages already inserted
                // remain in the database.
                if (workItem.State == WorkItemState.Cancelling || workItem.State == WorkItemState.CloseAndInactive)
                {
                    break;
                }

                DataTable table = WorkflowHistoryDataAccess.CreateWorkflowHistoryTableType();
                EntityCollection entityCollection = _serviceProxy.RetrieveMultiple(queryExpression);

                if (entityCollection.Entities != null)
                {
                    // Sorting within the page by createdon only changes the row order in the
                    // table. Paging still follows modifiedon.
                    foreach (AsyncOperation asychOperaton in entityCollection.Entities.OrderByDescending(k => ((AsyncOperation)k).CreatedOn))
                    {
                        int? operationState = null;
                        if (asychOperaton.StateCode != null)
                        {
                            operationState = (int)asychOperaton.StateCode;
                        }

                        table.Rows.Add(WorkflowHistoryDataAccess.CreateDataRowFromWorkflowHistory(
                            table,
                            dynamicsInstance.DynamicsInstanceId,
                            new DbWorkflowHistory
                            {
                                WorkflowHistoryId = asychOperaton.Id,
                                WorkflowActivationId = asychOperaton.WorkflowActivationId == null ? (Guid?)null : asychOperaton.WorkflowActivationId.Id,
                                ProcessingStepId_Internal = asychOperaton.OwningExtensionId == null ? (Guid?)null : asychOperaton.OwningExtensionId.Id,
                                CreatedOn = asychOperaton.CreatedOn.Value,
                                ModifiedOn = asychOperaton.ModifiedOn,
                                StartedOn = asychOperaton.StartedOn,
                                CompletedOn = asychOperaton.CompletedOn,
                                FriendlyMessage = asychOperaton.FriendlyMessage,
                                Message = asychOperaton.Message,
                                OperationState = (Models.Data.WorkflowOperationState?)operationState,
                                Status = (Models.Data.WorkflowStatus)asychOperaton.StatusCode.Value,
                                RegardingObjectId = asychOperaton.RegardingObjectId == null ? Guid.Empty : asychOperaton.RegardingObjectId.Id,
                                RegardingEntityType = asychOperaton.RegardingObjectId == null ? "" : asychOperaton.RegardingObjectId.LogicalName,
                                RegardingObjectName = asychOperaton.RegardingObjectId == null ? "" : asychOperaton.RegardingObjectId.Name
                            }
                        ));
                    }
                }

                // Continuing requires more records in CRM, a page number below 50, and firstRun
                // being false. Otherwise the current page is treated as the last one.
                if (entityCollection.MoreRecords && queryExpression.PageInfo.PageNumber < 50 && !firstRun)
                {
                    // A failed insert is retried once after 5 seconds. If the retry also fails,
                    // its exception leaves the method, and the paging cookie has not moved forward
                    // yet.
                    try
                    {
                    WorkflowHistoryDataAccess.InsertHistory(dynamicsInstance, table);
                    }
                    catch
                    {
                        Thread.Sleep(5000);
                        WorkflowHistoryDataAccess.InsertHistory(dynamicsInstance, table);
                    }
                    queryExpression.PageInfo.PageNumber++;
                    queryExpression.PageInfo.PagingCookie = entityCollection.PagingCookie;
                    // A 500 ms pause between pages spaces out the requests to CRM.
                    Thread.Sleep(500);
                }
                else
                {
                    // The last page is written only if it holds rows. Unlike the paging branch, it
                    // gets no retry.
                    if (table.Rows.Count > 0)
                    {
                        WorkflowHistoryDataAccess.InsertHistory(dynamicsInstance, table);
                    }
                    break;
                }
            }
        }
        #endregion

        #region Flows
        /// <summary>
        /// Reads every system user from one RetrieveMultiple page and maps each user to a
        /// DbSystemUser. createdon, islicensed and isdisabled are read with Value, so each must be
        /// present.
        /// </summary>
        public List<DbSystemUser> GetSystemUsers()
        {
            var result = new List<DbSystemUser>();

            QueryExpression query = new QueryExpression("systemuser")
            {
                ColumnSet = new ColumnSet("systemuserid", "domainname", "fullname", "createdon", "isdisabled", "islicensed"),
                Criteria = new FilterExpression(LogicalOperator.And)
            };

            EntityCollection results = _serviceProxy.RetrieveMultiple(query);

            foreach (SystemUser systemuser in results.Entities)
            {
                var author = new DbSystemUser
                {
                    SystemUserId = systemuser.SystemUserId.Value,
                    Username = systemuser.DomainName,
                    FullName = systemuser.FullName,
                    CreatedOn = systemuser.CreatedOn.Value,
                    IsLicensed = systemuser.IsLicensed.Value,
                    IsDisabled = systemuser.IsDisabled.Value
                };
                result.Add(author);
            }
            return result;
        }

        /// <summary>
        /// Fills LastLogon for users who do not have one yet by searching audit records in 7-day
        /// windows going back from now. It calls itself with an earlier window until every user has
        /// a value or the window passes maxBackFromNow.
        /// </summary>
        private List<Models.Data.User> GetLastLogon(List<Models.Data.User> users, DateTime now, TimeSpan maxBackFromNow)
        {
            // The recursion stops when now lies more than maxBackFromNow before the current UTC
            // time. Example with 30 days: windows ending at now, now-7, -14, -21 and -28 days are
            // queried, and the call for now-35 days returns at once.
            if (DateTime.UtcNow.Subtract(maxBackFromNow) > now)
            {
                return users;
            }

            // Each call covers the 7 days ending at now, so the window size is fixed and only its
            // end moves back.
            DateTime from = now.Subtract(new TimeSpan(7, 0, 0, 0));
            DateTime to = now;

            QueryExpression query = new QueryExpression("audit")
            {
                ColumnSet = new ColumnSet("objectid", "createdon", "action"),
                Criteria = new FilterExpression(LogicalOperator.And)
            };


            query.Criteria.AddCondition("action", ConditionOperator.In, 112, 113, 65, 64);
            // Users who already have a LastLogon are excluded through one NotEqual condition each.
            // Within the And criteria, the audit's objectid must then differ from every one of
            // them.
            IEnumerable<Guid> filteredUsers = users.Where(au => au.LastLogon != null).Select(au => au.UserId);
            if (filteredUsers.Count() > 0)
            {
                foreach (Guid guid in filteredUsers)
                {
                    query.Criteria.AddCondition("objectid", ConditionOperator.NotEqual, guid);
                }
            }
            // Between includes both ends, so an audit exactly at a window boundary can appear in
            // two adjacent windows.
            query.Criteria.AddCondition("createdon", ConditionOperator.Between, from, to);
            query.Criteria.AddCondition("operation", ConditionOperator.Equal, 4); //Operation 4 Succeeded only


            EntityCollection entityCollection = _serviceProxy.RetrieveMultiple(query);

            bool anyUpdated = false;
            // Audits are processed newest first, so the first match for a user that has no
            // LastLogon yet sets its latest logon in this window.
            foreach (Audit entity in entityCollection.Entities.OrderByDescending(k => ((Audit)k).CreatedOn))
            {
                bool updated = false;
                // A user is updated only if its LastLogon is empty or older than this audit, so a
                // newer value is never overwritten. The break stops after the first matching user.
                foreach (Models.Data.User u in users.Where(au => (au.LastLogon == null || au.LastLogon.Value < entity.CreatedOn.Value) && au.UserId == entity.ObjectId.Id))
                {
                    updated = true;
                    u.LastLogon = entity.CreatedOn.Value;
                    break;
                }
                // The scan stops early once every user has a LastLogon, and that also prevents the
                // recursive search into older windows.
                if (updated && users.All(au => au.LastLogon != null))
                {
                    anyUpdated = true;
                    break;
                }
            }

            // If not every user received a LastLogon in this window, the search repeats for the 7
            // days before it, and the users already found are excluded from that query.
            if (!anyUpdated)
            {
                users = GetLastLogon(users, from, maxBackFromNow);
            }

            return users;
        }
        #endregion
    }
}
