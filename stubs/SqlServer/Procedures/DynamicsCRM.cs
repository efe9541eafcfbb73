// Part of the SQL Server stand-in: the Dynamics CRM agent's database (IM_MonitorAgent_DynamicsCRM,
// agent 030): the DynamicsInstances_*, SystemUsers_*, SystemUsersAudits_*, Workflows_*,
// ProcessingSteps_* and WorkflowHistory_* procedures its DAL calls, on tables dbo.DynamicsInstances,
// dbo.SystemUsers, dbo.SystemUsersAudits, dbo.Workflows, dbo.ProcessingSteps, dbo.WorkflowHistory.
// Every row but an instance's belongs to one instance (DynamicsInstanceId). Workflow runs belong
// to a workflow through its ActiveWorkflowId (WorkflowActivationId), to a processing step through
// ProcessingStepId. Status values are the CRM async operation status reasons (0 waiting for
// resources, 10 waiting, 31 failed); State 1 is an activated workflow.
using System;
using System.Collections.Generic;
using System.Linq;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class DynamicsCRM : ProcedureArea
    {
        private const string Instances = "dbo.DynamicsInstances";
        private const string Users = "dbo.SystemUsers";
        private const string Audits = "dbo.SystemUsersAudits";
        private const string Workflows = "dbo.Workflows";
        private const string Steps = "dbo.ProcessingSteps";
        private const string History = "dbo.WorkflowHistory";

        private static readonly (string Name, Type Type)[] InstanceColumns =
        {
            ("DynamicsInstanceId", typeof(Guid)), ("Uri", typeof(string)), ("Version", typeof(string)), ("VersionChecked", typeof(DateTimeOffset)),
            ("LicenseTypeId", typeof(string)), ("LicenseAvailableCount", typeof(int)), ("LicenseUsingCount", typeof(int)), ("LicenseChecked", typeof(DateTimeOffset)),
            ("CreatedBy", typeof(string)), ("Created", typeof(DateTimeOffset)), ("ChangedBy", typeof(string)), ("Changed", typeof(DateTimeOffset)),
        };

        private static readonly (string Name, Type Type)[] UserColumns =
        {
            ("SystemUserId", typeof(Guid)), ("Username", typeof(string)), ("FullName", typeof(string)), ("CreatedOn", typeof(DateTimeOffset)),
            ("IsDisabled", typeof(bool)), ("IsLicensed", typeof(bool)), ("IsDeleted", typeof(bool)),
        };

        private static readonly (string Name, Type Type)[] AuditColumns =
        {
            ("SystemUsersAuditId", typeof(Guid)), ("SystemUserId_Internal", typeof(Guid)), ("CreatedOn", typeof(DateTimeOffset)),
            ("Action", typeof(int)), ("Operation", typeof(int)), ("LogText", typeof(string)), ("Changed", typeof(DateTimeOffset)),
        };

        private static readonly (string Name, Type Type)[] WorkflowColumns =
        {
            ("WorkflowId", typeof(Guid)), ("Name", typeof(string)), ("Description", typeof(string)), ("State", typeof(int)), ("Category", typeof(int)),
            ("CreatedOn", typeof(DateTimeOffset)), ("ActiveWorkflowId", typeof(Guid)), ("IsDeleted", typeof(bool)),
        };

        private static readonly (string Name, Type Type)[] StepColumns =
        {
            ("ProcessingStepId", typeof(Guid)), ("Name", typeof(string)), ("Description", typeof(string)), ("SolutionId", typeof(Guid)),
            ("SolutionName", typeof(string)), ("Version", typeof(string)), ("CreatedOn", typeof(DateTimeOffset)), ("Enabled", typeof(bool)),
            ("IsAsynchronous", typeof(bool)), ("IsDeleted", typeof(bool)),
        };

        private static readonly (string Name, Type Type)[] HistoryColumns =
        {
            ("WorkflowHistoryId", typeof(Guid)), ("WorkflowActivationId", typeof(Guid)), ("ProcessingStepId_Internal", typeof(Guid)),
            ("CreatedOn", typeof(DateTimeOffset)), ("ModifiedOn", typeof(DateTimeOffset)), ("StartedOn", typeof(DateTimeOffset)),
            ("CompletedOn", typeof(DateTimeOffset)), ("FriendlyMessage", typeof(string)), ("Message", typeof(string)), ("OperationState", typeof(int)),
            ("Status", typeof(int)), ("RegardingObjectId", typeof(Guid)), ("RegardingEntityType", typeof(string)), ("RegardingObjectName", typeof(string)),
            ("IsCleared", typeof(bool)),
        };

        // Table column names of the history rows (the DAL reads ProcessingStepId as ProcessingStepId_Internal).
        private static string HistoryColumn(string name) => name == "ProcessingStepId_Internal" ? "ProcessingStepId" : name;
        private static string AuditColumn(string name) => name == "SystemUserId_Internal" ? "SystemUserId" : name == "Changed" ? "CreatedOn" : name;

        public override void Register(Registry r)
        {
            r.Id(Instances, "DynamicsInstanceId", typeof(Guid));
            r.Id(Users, "SystemUserId", typeof(Guid));
            r.Id(Audits, "SystemUsersAuditId", typeof(Guid));
            r.Id(Workflows, "WorkflowId", typeof(Guid));
            r.Id(Steps, "ProcessingStepId", typeof(Guid));
            r.Id(History, "WorkflowHistoryId", typeof(Guid));
            RegisterInstances(r);
            RegisterUsers(r);
            RegisterWorkflows(r);
            RegisterHistory(r);
        }

        #region Helpers

        private static ResultSet Rows((string Name, Type Type)[] columns, IEnumerable<Row> rows, Func<string, string> column = null)
        {
            var rs = new ResultSet();
            foreach (var c in columns) rs.AddColumn(c.Name, c.Type);
            foreach (var row in rows) rs.Add(columns.Select(c => Cell(row.Get(column == null ? c.Name : column(c.Name)))).ToArray());
            return rs;
        }

        private static object Cell(object value) => value is DBNull ? null : value;

        private static IEnumerable<Row> OfInstance(Call call, string table) =>
            call.Table(table).Rows.Where(row => Values.Equal(row.Get("DynamicsInstanceId"), call.Get<Guid>("dynamicsInstanceId")));

        private static Row Key(Call call, string table, string key) =>
            OfInstance(call, table).FirstOrDefault(row => Values.Equal(row.Get(key), call.Get<Guid>(key)));

        private static DateTimeOffset? Date(object value)
        {
            if (value == null || value is DBNull) return null;
            if (value is DateTimeOffset o) return o;
            return new DateTimeOffset(DateTime.SpecifyKind(Convert.ToDateTime(value), DateTimeKind.Utc));
        }

        /// <summary>Sets the row's columns from the named parameters (parameter name = column name).</summary>
        private static void Set(Call call, string table, Row row, params string[] columns)
        {
            var t = call.Table(table);
            foreach (var column in columns)
            {
                if (call.Has(column)) t.Set(row, column, Cell(call[column]));
            }
        }

        /// <summary>Inserts the row, or updates it when the key is already stored for the instance.</summary>
        private static Row Upsert(Call call, string table, string key, params string[] columns)
        {
            var row = Key(call, table, key);
            if (row == null)
            {
                var values = new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>(key, call.Get<Guid>(key)),
                    new KeyValuePair<string, object>("DynamicsInstanceId", call.Get<Guid>("dynamicsInstanceId")),
                    new KeyValuePair<string, object>("IsDeleted", false),
                };
                values.AddRange(columns.Where(call.Has).Select(c => new KeyValuePair<string, object>(c, Cell(call[c]))));
                row = call.Table(table).Insert(values);
            }
            else
            {
                Set(call, table, row, columns);
            }
            return row;
        }

        private static Row[] Runs(Call call, Func<Row, bool> owner, bool withOldCompleted)
        {
            var completedOn = Date(call["completedOn"]);
            return OfInstance(call, History)
                .Where(owner)
                .Where(h => withOldCompleted || completedOn == null || Date(h.Get("CompletedOn")) == null || Date(h.Get("CompletedOn")) >= completedOn)
                .ToArray();
        }

        #endregion

        private static void RegisterInstances(Registry r)
        {
            r.Procedure("DynamicsInstances_Insert", call =>
            {
                var now = DateTimeOffset.UtcNow;
                var row = call.Table(Instances).Insert(new Dictionary<string, object>
                {
                    ["DynamicsInstanceId"] = Guid.NewGuid(),
                    ["Uri"] = call["uri"],
                    ["Version"] = call["version"],
                    ["CreatedBy"] = call["createdBy"],
                    ["Created"] = now,
                    ["ChangedBy"] = call["changedBy"],
                    ["Changed"] = now,
                });
                call.Result(Rows(InstanceColumns, new[] { row }));
            });

            Action<Call, string[]> update = (call, columns) =>
            {
                var row = call.Table(Instances).Find("DynamicsInstanceId", call.Get<Guid>("dynamicsInstanceId"));
                if (row != null)
                {
                    Set(call, Instances, row, columns);
                    call.Table(Instances).Set(row, "Changed", DateTimeOffset.UtcNow);
                }
                call.Result(Rows(InstanceColumns, row == null ? new Row[0] : new[] { row }));
            };
            r.Procedure("DynamicsInstances_Update", call => update(call, new[] { "Uri", "Version" }));
            r.Procedure("DynamicsInstances_UpdateVersion", call => update(call, new[] { "Version", "VersionChecked" }));
            r.Procedure("DynamicsInstances_UpdateLicense", call => update(call, new[] { "LicenseTypeId", "LicenseAvailableCount", "LicenseUsingCount", "LicenseChecked" }));
            r.Procedure("DynamicsInstances_SelectById", call =>
                call.Result(Rows(InstanceColumns, call.Table(Instances).Where("DynamicsInstanceId", call.Get<Guid>("dynamicsInstanceId")))));
            r.Procedure("DynamicsInstances_SelectByUri", call =>
                call.Result(Rows(InstanceColumns, call.Table(Instances).Where("Uri", call["uri"]))));
        }

        private static void RegisterUsers(Registry r)
        {
            string[] userValues = { "Username", "FullName", "CreatedOn", "IsDisabled", "IsLicensed", "IsDeleted" };
            r.Procedure("SystemUsers_Insert", call => call.Result(Rows(UserColumns, new[] { Upsert(call, Users, "SystemUserId", userValues) })));
            r.Procedure("SystemUsers_Update", call => call.Result(Rows(UserColumns, new[] { Upsert(call, Users, "SystemUserId", userValues) })));
            r.Procedure("SystemUsers_Delete", call =>
            {
                var row = Key(call, Users, "SystemUserId");
                if (row != null) call.Table(Users).Set(row, "IsDeleted", true);
            });
            r.Procedure("SystemUsers_SelectAll", call =>
                call.Result(Rows(UserColumns, OfInstance(call, Users).Where(u => !Convert.ToBoolean(u.Get("IsDeleted") ?? false)))));
            r.Procedure("SystemUsers_SelectById", call =>
                call.Result(Rows(UserColumns, new[] { Key(call, Users, "SystemUserId") }.Where(u => u != null))));

            // Active licensed users, each with its latest @numberOfAudits logons (none: one row with empty audit columns).
            r.Procedure("SystemUsers_SystemUsersAudits_SelectAll", call =>
            {
                var rs = new ResultSet();
                foreach (var c in UserColumns.Concat(AuditColumns)) rs.AddColumn(c.Name, c.Type);
                int take = call.Get("numberOfAudits", 1);
                var audits = OfInstance(call, Audits).ToList();
                foreach (var user in SelectUsers(call))
                {
                    var own = audits.Where(a => Values.Equal(a.Get("SystemUserId"), user.Get("SystemUserId")))
                        .OrderByDescending(a => Date(a.Get("CreatedOn"))).Take(take).ToList();
                    var userCells = UserColumns.Select(c => Cell(user.Get(c.Name)));
                    if (own.Count == 0)
                    {
                        rs.Add(userCells.Concat(AuditColumns.Select(c => (object)null)).ToArray());
                    }
                    foreach (var audit in own)
                    {
                        rs.Add(userCells.Concat(AuditColumns.Select(c => Cell(audit.Get(AuditColumn(c.Name))))).ToArray());
                    }
                }
                call.Result(rs);
            });

            // Logons since @createdOnStart of active licensed users, each with its user.
            r.Procedure("SystemUsersAudits_SystemUsers_SelectAll", call =>
            {
                var rs = new ResultSet();
                foreach (var c in AuditColumns.Concat(UserColumns)) rs.AddColumn(c.Name, c.Type);
                var start = Date(call["createdOnStart"]);
                var users = SelectUsers(call).ToList();
                foreach (var audit in OfInstance(call, Audits).Where(a => start == null || Date(a.Get("CreatedOn")) >= start).OrderByDescending(a => Date(a.Get("CreatedOn"))))
                {
                    var user = users.FirstOrDefault(u => Values.Equal(u.Get("SystemUserId"), audit.Get("SystemUserId")));
                    if (user == null) continue;
                    rs.Add(AuditColumns.Select(c => Cell(audit.Get(AuditColumn(c.Name)))).Concat(UserColumns.Select(c => Cell(user.Get(c.Name)))).ToArray());
                }
                call.Result(rs);
            });

            r.Procedure("SystemUsersAudits_Insert", call =>
            {
                var row = call.Table(Audits).Insert(new Dictionary<string, object>
                {
                    ["SystemUsersAuditId"] = call.Get<Guid>("systemUsersAuditId"),
                    ["DynamicsInstanceId"] = call.Get<Guid>("dynamicsInstanceId"),
                    ["SystemUserId"] = call.Get<Guid>("systemUserId"),
                    ["CreatedOn"] = Date(call["createdOn"]),
                    ["Action"] = call["action"],
                    ["Operation"] = call["operation"],
                    ["LogText"] = Cell(call["logText"]),
                });
                call.Result(Rows(AuditColumns, new[] { row }, AuditColumn));
            });

            // @data: DynamicsInstanceId, SystemUserId, SystemUsersAuditId, CreatedOn, Action, Operation, LogText; an audit already stored is skipped.
            r.Procedure("SystemUsersAudits_BulkInsert", call =>
            {
                var table = call.Table(Audits);
                foreach (var cells in ((TableValue)call["data"]).Rows)
                {
                    if (table.Find("SystemUsersAuditId", cells[2]) != null) continue;
                    table.Insert(new Dictionary<string, object>
                    {
                        ["SystemUsersAuditId"] = cells[2], ["DynamicsInstanceId"] = cells[0], ["SystemUserId"] = cells[1],
                        ["CreatedOn"] = Date(cells[3]), ["Action"] = cells[4], ["Operation"] = cells[5], ["LogText"] = Cell(cells[6]),
                    });
                }
            });

            r.Procedure("SystemUsersAudits_SelectByCreatedOn", call =>
            {
                var createdOn = Date(call["createdOn"]);
                call.Result(Rows(AuditColumns, OfInstance(call, Audits).Where(a => Date(a.Get("CreatedOn")) >= createdOn), AuditColumn));
            });

            r.Procedure("SystemUsersAudits_SelectLastCreatedOn", call =>
            {
                var rs = new ResultSet();
                rs.AddColumn("CreatedOn", typeof(DateTimeOffset));
                var last = OfInstance(call, Audits).Select(a => Date(a.Get("CreatedOn"))).Max();
                if (last != null) rs.Add(last.Value);
                call.Result(rs);
            });

            // Older logons go, but each user keeps its latest one.
            r.Procedure("SystemUsersAudits_Cleanup", call =>
            {
                var table = call.Table(Audits);
                var clean = Date(call["cleanDateTime"]);
                foreach (var group in OfInstance(call, Audits).GroupBy(a => a.Get("SystemUserId")?.ToString()).ToList())
                {
                    var latest = group.OrderByDescending(a => Date(a.Get("CreatedOn"))).First();
                    foreach (var audit in group.Where(a => a != latest && Date(a.Get("CreatedOn")) < clean).ToList()) table.Delete(audit);
                }
            });
        }

        private static IEnumerable<Row> SelectUsers(Call call) =>
            OfInstance(call, Users)
                .Where(u => !Convert.ToBoolean(u.Get("IsDeleted") ?? false))
                .Where(u => !call.Has("isDisabled") || Values.Equal(u.Get("IsDisabled"), call["isDisabled"]))
                .Where(u => !call.Has("isLicensed") || Values.Equal(u.Get("IsLicensed"), call["isLicensed"]))
                .OrderBy(u => u.Get("SystemUserId")?.ToString());

        private static void RegisterWorkflows(Registry r)
        {
            string[] workflowValues = { "Name", "Description", "Category", "State", "CreatedOn", "ActiveWorkflowId", "IsDeleted" };
            string[] stepValues = { "Name", "Description", "SolutionName", "Version", "CreatedOn", "SolutionId", "Enabled", "IsAsynchronous", "IsDeleted" };

            r.Procedure("Workflows_Insert", call => call.Result(Rows(WorkflowColumns, new[] { Upsert(call, Workflows, "WorkflowId", workflowValues) })));
            r.Procedure("Workflows_Update", call => call.Result(Rows(WorkflowColumns, new[] { Upsert(call, Workflows, "WorkflowId", workflowValues) })));
            r.Procedure("Workflows_Delete", call =>
            {
                var row = Key(call, Workflows, "WorkflowId");
                if (row != null) call.Table(Workflows).Set(row, "IsDeleted", true);
            });
            r.Procedure("Workflows_SelectAll", call => call.Result(Rows(WorkflowColumns, ActiveRows(call, Workflows))));

            r.Procedure("ProcessingSteps_Insert", call => call.Result(Rows(StepColumns, new[] { Upsert(call, Steps, "ProcessingStepId", stepValues) })));
            r.Procedure("ProcessingSteps_Update", call => call.Result(Rows(StepColumns, new[] { Upsert(call, Steps, "ProcessingStepId", stepValues) })));
            r.Procedure("ProcessingSteps_Delete", call =>
            {
                var row = Key(call, Steps, "ProcessingStepId");
                if (row != null) call.Table(Steps).Set(row, "IsDeleted", true);
            });
            r.Procedure("ProcessingSteps_SelectAll", call => call.Result(Rows(StepColumns, ActiveRows(call, Steps))));

            // Each workflow (step) with its runs completed since @completedOn or not completed, newest first;
            // one row with empty run columns when it has none.
            r.Procedure("Workflows_WorkflowHistory_SelectAll", call =>
                call.Result(WithRuns(call, WorkflowColumns, ActiveRows(call, Workflows), w => h => w.Get("ActiveWorkflowId") != null && Values.Equal(h.Get("WorkflowActivationId"), w.Get("ActiveWorkflowId")))));
            r.Procedure("ProcessingSteps_WorkflowHistory_SelectAll", call =>
                call.Result(WithRuns(call, StepColumns, ActiveRows(call, Steps), s => h => Values.Equal(h.Get("ProcessingStepId"), s.Get("ProcessingStepId")))));

            r.Procedure("Workflows_WorkflowHistory_SelectAndEvaluate", call =>
            {
                bool includeDraft = call.Get("includeDraft", true);
                var workflows = ActiveRows(call, Workflows).Where(w => includeDraft || Values.Equal(w.Get("State"), 1));
                call.Result(Evaluated(call, WorkflowColumns, workflows, w => h => w.Get("ActiveWorkflowId") != null && Values.Equal(h.Get("WorkflowActivationId"), w.Get("ActiveWorkflowId"))));
            });
            r.Procedure("ProcessingSteps_WorkflowHistory_SelectAndEvaluate", call =>
                call.Result(Evaluated(call, StepColumns, ActiveRows(call, Steps), s => h => Values.Equal(h.Get("ProcessingStepId"), s.Get("ProcessingStepId")))));
        }

        private static IEnumerable<Row> ActiveRows(Call call, string table) =>
            OfInstance(call, table).Where(w => !Convert.ToBoolean(w.Get("IsDeleted") ?? false)).OrderBy(w => w.Get("Name") as string);

        private static ResultSet WithRuns(Call call, (string Name, Type Type)[] ownerColumns, IEnumerable<Row> owners, Func<Row, Func<Row, bool>> runsOf)
        {
            var rs = new ResultSet();
            foreach (var c in ownerColumns.Concat(HistoryColumns)) rs.AddColumn(c.Name, c.Type);
            foreach (var owner in owners)
            {
                var cells = ownerColumns.Select(c => Cell(owner.Get(c.Name))).ToList();
                var runs = Runs(call, runsOf(owner), false).OrderByDescending(h => Date(h.Get("CreatedOn"))).ToList();
                if (runs.Count == 0) rs.Add(cells.Concat(HistoryColumns.Select(c => (object)null)).ToArray());
                foreach (var run in runs) rs.Add(cells.Concat(HistoryColumns.Select(c => Cell(run.Get(HistoryColumn(c.Name))))).ToArray());
            }
            return rs;
        }

        /// <summary>
        /// Each owner with: the oldest creation of its uncompleted runs waiting (status 10, when
        /// @includeSuspendedWaiting) or waiting for resources (status 0, when @includeWaitingForResources);
        /// whether a run failed (status 31, not cleared) since @completedOn; and the latest such failure.
        /// </summary>
        private static ResultSet Evaluated(Call call, (string Name, Type Type)[] ownerColumns, IEnumerable<Row> owners, Func<Row, Func<Row, bool>> runsOf)
        {
            bool suspended = call.Get("includeSuspendedWaiting", true);
            bool resources = call.Get("includeWaitingForResources", true);
            var rs = new ResultSet();
            foreach (var c in ownerColumns) rs.AddColumn(c.Name, c.Type);
            rs.AddColumn("MinWaitingCreatedOn", typeof(DateTimeOffset));
            rs.AddColumn("HasFailed", typeof(bool));
            rs.AddColumn("ErrorCompletedOn", typeof(DateTimeOffset));
            foreach (var owner in owners)
            {
                var runs = Runs(call, runsOf(owner), false);
                var waiting = runs.Where(h => Date(h.Get("CompletedOn")) == null
                    && ((suspended && Values.Equal(h.Get("Status"), 10)) || (resources && Values.Equal(h.Get("Status"), 0))))
                    .Select(h => Date(h.Get("CreatedOn"))).Min();
                var failed = runs.Where(h => Values.Equal(h.Get("Status"), 31) && !Convert.ToBoolean(h.Get("IsCleared") ?? false)).ToList();
                var errorCompletedOn = failed.Select(h => Date(h.Get("CompletedOn"))).Max();
                rs.Add(ownerColumns.Select(c => Cell(owner.Get(c.Name))).Concat(new object[] { waiting, failed.Count > 0, errorCompletedOn }).ToArray());
            }
            return rs;
        }

        private static void RegisterHistory(Registry r)
        {
            // @data: DynamicsInstanceId, WorkflowHistoryId, WorkflowActivationId, ProcessingStepId, CreatedOn, ModifiedOn,
            // StartedOn, CompletedOn, FriendlyMessage, Message, OperationState, Status, RegardingObjectId, RegardingEntityType,
            // RegardingObjectName; a run already stored is replaced by its newer state (keeping IsCleared).
            r.Procedure("WorkflowHistory_BulkInsert", call =>
            {
                var table = call.Table(History);
                string[] names = { "DynamicsInstanceId", "WorkflowHistoryId", "WorkflowActivationId", "ProcessingStepId", "CreatedOn", "ModifiedOn", "StartedOn", "CompletedOn", "FriendlyMessage", "Message", "OperationState", "Status", "RegardingObjectId", "RegardingEntityType", "RegardingObjectName" };
                foreach (var cells in ((TableValue)call["data"]).Rows)
                {
                    var values = names.Select((n, i) => new KeyValuePair<string, object>(n, n.EndsWith("On") ? (object)Date(cells[i]) : Cell(cells[i]))).ToList();
                    var row = table.Find("WorkflowHistoryId", cells[1]);
                    if (row == null)
                    {
                        values.Add(new KeyValuePair<string, object>("IsCleared", false));
                        table.Insert(values);
                    }
                    else
                    {
                        foreach (var kv in values) table.Set(row, kv.Key, kv.Value);
                    }
                }
            });

            r.Procedure("WorkflowHistory_SelectLastModifiedOn", call =>
            {
                var rs = new ResultSet();
                rs.AddColumn("ModifiedOn", typeof(DateTimeOffset));
                var last = OfInstance(call, History).Select(h => Date(h.Get("ModifiedOn"))).Max();
                if (last != null) rs.Add(last.Value);
                call.Result(rs);
            });

            Func<Call, IEnumerable<Row>> byWorkflow = call => Runs(call, h => Values.Equal(h.Get("WorkflowActivationId"), call.Get<Guid>("activeWorkflowId")), false);
            Func<Call, IEnumerable<Row>> byStep = call => Runs(call, h => Values.Equal(h.Get("ProcessingStepId"), call.Get<Guid>("processingStepId")), false);
            Func<Call, IEnumerable<Row>, IEnumerable<Row>> page = (call, rows) =>
            {
                int size = call.Get("numberOfItems", 25), number = Math.Max(1, call.Get("page", 1));
                return rows.OrderByDescending(h => Date(h.Get("CreatedOn"))).Skip((number - 1) * size).Take(size);
            };
            r.Procedure("WorkflowHistory_CountByActiveWorkflowId", call => call.Result(ResultSet.Scalar("", byWorkflow(call).Count())));
            r.Procedure("WorkflowHistory_CountByProcessingStepId", call => call.Result(ResultSet.Scalar("", byStep(call).Count())));
            r.Procedure("WorkflowHistory_SelectByActiveWorkflowId", call => call.Result(Rows(HistoryColumns, page(call, byWorkflow(call)), HistoryColumn)));
            r.Procedure("WorkflowHistory_SelectByProcessingStepId", call => call.Result(Rows(HistoryColumns, page(call, byStep(call)), HistoryColumn)));
            r.Procedure("WorkflowHistory_SelectByModifiedOn", call =>
            {
                var modifiedOn = Date(call["modifiedon"]);
                call.Result(Rows(HistoryColumns, OfInstance(call, History).Where(h => Date(h.Get("ModifiedOn")) >= modifiedOn), HistoryColumn));
            });
            r.Procedure("WorkflowHistory_Cleanup", call =>
            {
                var table = call.Table(History);
                var clean = Date(call["cleanDateTime"]);
                foreach (var run in OfInstance(call, History).Where(h => (Date(h.Get("CompletedOn")) ?? Date(h.Get("CreatedOn"))) < clean).ToList()) table.Delete(run);
            });
            r.Procedure("WorkflowHistory_Delete", call =>
            {
                var run = Key(call, History, "WorkflowHistoryId");
                if (run != null) call.Table(History).Delete(run);
            });
            r.Procedure("WorkflowHistory_Clear", call =>
            {
                var run = Key(call, History, "WorkflowHistoryId");
                if (run != null) call.Table(History).Set(run, "IsCleared", true);
            });
        }
    }
}
