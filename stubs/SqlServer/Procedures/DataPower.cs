// Part of the SQL Server stand-in: what the DataPower agent (028) sends to its own database
// (IM_MonitorAgent_DataPower, tables dbo.<Table>). Its procedures are named <Table>_<Verb>, without
// the schema the general rule needs, so each is registered here: the inserts, DataPowers_Update and
// the selects by column (DataPowers_SelectById/_SelectByName, <Status>_SelectAll) do what the general
// rule does on dbo.<Table>; the others:
// - the status tables hold the last poll only: <Status>_Insert replaces the appliance's row,
//   <Status>_Delete and ObjectStatus_Delete remove the appliance's rows, ObjectStatus_BulkInsert adds
//   the rows of its table-valued @data (columns by position, as ObjectStatusTableType orders them),
//   each replacing the appliance's row of its instance; ObjectStatus_SelectAll returns the
//   appliance's rows (@wherePart "" adds no condition);
// - LogNotifications_CountAll/_SelectAll: the appliance's notifications from @logDateTime on, with
//   @type, @eventCode and @domain equal and @text contained when given, newest first, paged;
// - LogNotifications_Cleanup and LogInternalNotifications_Cleanup: remove the rows older than
//   @daysToKeepNotifications days.
using System;
using System.Collections.Generic;
using System.Linq;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class DataPower : ProcedureArea
    {
        private const string DataPowers = "dbo.DataPowers";
        private const string ObjectStatus = "dbo.ObjectStatus";
        private const string LogNotifications = "dbo.LogNotifications";
        private const string LogInternalNotifications = "dbo.LogInternalNotifications";

        // The columns of ObjectStatusTableType, in order (SqlClient sends a table-valued parameter's rows without column names).
        private static readonly string[] ObjectStatusTableType = { "DataPowerId", "Instance", "Class", "OpState", "AdminState", "Name", "EventCode", "ErrorCode", "ConfigState", "Domain", "Node" };

        public override void Register(Registry r)
        {
            r.Id(DataPowers, "DataPowerId", typeof(Guid));
            r.Id(ObjectStatus, "ObjectStatusId", typeof(Guid));
            r.Id(LogNotifications, "LogNotificationId");
            r.Id(LogInternalNotifications, "LogInternalNotificationId");

            r.Procedure("DataPowers_Insert", call => NamingRule.Insert(call, DataPowers));
            r.Procedure("DataPowers_Update", call => NamingRule.Update(call, DataPowers));
            r.Procedure("DataPowers_SelectById", call => call.ResultRows(DataPowers, NamingRule.Select(call, DataPowers)));
            r.Procedure("DataPowers_SelectByName", call => call.ResultRows(DataPowers, NamingRule.Select(call, DataPowers)));
            r.Procedure("LogNotifications_Insert", call => NamingRule.Insert(call, LogNotifications));
            r.Procedure("LogInternalNotifications_Insert", call => NamingRule.Insert(call, LogInternalNotifications));

            foreach (var status in new[] { "SystemUsage", "MemoryStatus", "FilesystemStatus" })
            {
                var table = "dbo." + status;
                r.Id(table, status + "Id");
                r.Procedure(status + "_Insert", call =>
                {
                    Remove(call, table, row => Values.Equal(row.Get("DataPowerId"), call["dataPowerId"]));
                    NamingRule.Insert(call, table);
                });
                r.Procedure(status + "_SelectAll", call => call.ResultRows(table, NamingRule.Select(call, table)));
                r.Procedure(status + "_Delete", call => Remove(call, table, row => Values.Equal(row.Get("DataPowerId"), call["dataPowerId"])));
            }

            r.Procedure("ObjectStatus_Delete", call => Remove(call, ObjectStatus, row =>
                Values.Equal(row.Get("DataPowerId"), call["dataPowerId"]) && Values.Equal(row.Get("ObjectStatusId"), call["objectStatusId"])));

            r.Procedure("ObjectStatus_BulkInsert", call =>
            {
                var table = call.Table(ObjectStatus);
                var data = (TableValue)call["data"];
                foreach (var values in data.Rows)
                {
                    Remove(call, ObjectStatus, row => Values.Equal(row.Get("DataPowerId"), values[0]) && Values.Equal(row.Get("Instance"), values[1]));
                    var row = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("ObjectStatusId", Guid.NewGuid()) };
                    row.AddRange(ObjectStatusTableType.Select((column, i) => new KeyValuePair<string, object>(column, values[i])));
                    table.Insert(row);
                }
                call.RowsAffected = data.Rows.Count;
            });

            r.Procedure("ObjectStatus_SelectAll", call =>
                call.ResultRows(ObjectStatus, call.Table(ObjectStatus).Where("DataPowerId", call["dataPowerId"]).ToList()));

            r.Procedure("LogNotifications_CountAll", call =>
                call.Result(ResultSet.Scalar("", Notifications(call).Count())));

            r.Procedure("LogNotifications_SelectAll", call =>
            {
                int page = call.Get("page", 1), size = call.Get("numberOfItems", 25);
                call.ResultRows(LogNotifications, Notifications(call).Skip((page - 1) * size).Take(size));
            });

            r.Procedure("LogNotifications_Cleanup", call => Cleanup(call, LogNotifications));
            r.Procedure("LogInternalNotifications_Cleanup", call => Cleanup(call, LogInternalNotifications));
        }

        private static void Remove(Call call, string tableName, Func<Row, bool> match)
        {
            var table = call.Table(tableName);
            var rows = table.Rows.Where(match).ToList();
            foreach (var row in rows) table.Delete(row);
            call.RowsAffected = rows.Count;
        }

        private static IEnumerable<Row> Notifications(Call call)
        {
            IEnumerable<Row> rows = call.Table(LogNotifications).Where("DataPowerId", call["dataPowerId"])
                .Where(row => Values.Compare(row.Get("LogDateTime"), call["logDateTime"]) >= 0);
            foreach (var column in new[] { "type", "eventCode", "domain" })
            {
                if (call.Has(column)) rows = rows.Where(row => Values.Equal(row.Get(column), call[column]));
            }
            if (call.Has("text"))
            {
                var text = call.Get<string>("text");
                rows = rows.Where(row => (row.Get("Text") as string ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            return rows.OrderByDescending(row => row.Get("LogDateTime"), Comparer<object>.Create(Values.Compare)).ToList();
        }

        private static void Cleanup(Call call, string tableName)
        {
            var oldest = DateTime.Now.AddDays(-call.Get<int>("daysToKeepNotifications"));
            Remove(call, tableName, row => Values.Compare(row.Get("LogDateTime"), oldest) < 0);
        }
    }
}
