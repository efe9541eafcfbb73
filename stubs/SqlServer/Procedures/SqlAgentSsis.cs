// Part of the SQL Server stand-in: the SSIS catalog views the SQL monitor agent (049) reads from a
// monitored server (its SSIS check and its ViewSSISExecutions action), over tables seeded in
// Seed/SSISDB/SqlAgent.json:
//   SSISDB: catalog.executions (status 1 created, 2 running, 4 failed, 6 ended unexpectedly,
//           7 succeeded, ...), catalog.event_messages (message_type 120 error, 110 warning, ...)
// Times in the seed are minutes before now, as in SqlAgent.cs: an execution starts ago_minutes
// before now and ends duration_minutes later (no end while it runs); a message's time is its
// ago_minutes.
using System;
using System.Collections.Generic;
using System.Linq;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class SqlAgentSsis : ProcedureArea
    {
        private const string Where = @" FROM SSISDB\.catalog\.executions WHERE folder_name = @folder AND \(@project = '' OR project_name = @project\) AND \(@package = '' OR package_name = @package\)";

        public override void Register(Registry r)
        {
            r.Statement(@"SELECT COUNT\(\*\) AS Total" + Where, call => call.Result(ResultSet.Scalar("Total", Executions(call).Count())));

            // A page of the package's (or project's) executions, newest first.
            r.Statement(@"SELECT execution_id, folder_name, project_name, package_name, status, start_time, end_time, machine_name" + Where + " ORDER BY execution_id DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY", call =>
            {
                var rs = Columns("execution_id:long", "folder_name", "project_name", "package_name", "status:int", "start_time:time", "end_time:time", "machine_name");
                foreach (var e in Executions(call).OrderByDescending(e => Convert.ToInt64(e.Get("execution_id"))).Skip(Convert.ToInt32(call["@skip"])).Take(Convert.ToInt32(call["@take"])))
                {
                    var start = Ago(e);
                    var end = e.Get("duration_minutes") == null ? (object)null : start.AddMinutes(Convert.ToDouble(e.Get("duration_minutes")));
                    rs.Add(Convert.ToInt64(e.Get("execution_id")), e.Get("folder_name"), e.Get("project_name"), e.Get("package_name"), e.Get("status"), start, end, e.Get("machine_name") ?? Environment.MachineName);
                }
                call.Result(rs);
            });

            // The execution's messages of the two types asked for, in order.
            r.Statement(@"SELECT event_message_id, operation_id, message_type, message_time, message, message_source_name, subcomponent_name, execution_path, message_code FROM SSISDB\.catalog\.event_messages WHERE operation_id = @executionId AND message_type IN \(@error, @warning\) ORDER BY event_message_id", call =>
            {
                var rs = Columns("event_message_id:long", "operation_id:long", "message_type:int", "message_time:time", "message", "message_source_name", "subcomponent_name", "execution_path", "message_code:int");
                var types = new[] { call["@error"], call["@warning"] };
                foreach (var m in call.Catalog.Get("SSISDB").Table("catalog.event_messages").Where("operation_id", call["@executionId"])
                    .Where(m => types.Any(t => Values.Equal(m.Get("message_type"), t))).OrderBy(m => Convert.ToInt64(m.Get("event_message_id"))))
                    rs.Add(Convert.ToInt64(m.Get("event_message_id")), Convert.ToInt64(m.Get("operation_id")), m.Get("message_type"), Ago(m), m.Get("message"),
                        m.Get("message_source_name"), m.Get("subcomponent_name"), m.Get("execution_path"), m.Get("message_code"));
                call.Result(rs);
            });
        }

        /// <summary>A result set of the columns "name[:long|int|time]" (text without a type).</summary>
        private static ResultSet Columns(params string[] columns)
        {
            var rs = new ResultSet();
            foreach (var p in columns.Select(c => c.Split(':')))
                rs.AddColumn(p[0], p.Length == 1 ? typeof(string) : p[1] == "long" ? typeof(long) : p[1] == "int" ? typeof(int) : typeof(DateTimeOffset));
            return rs;
        }

        /// <summary>The executions in the folder, of the project and package unless they are ''.</summary>
        private static IEnumerable<Row> Executions(Call call) =>
            call.Catalog.Get("SSISDB").Table("catalog.executions").Where("folder_name", call["@folder"])
                .Where(e => Matches(e, "project_name", call["@project"]) && Matches(e, "package_name", call["@package"]));

        private static bool Matches(Row row, string column, object value) => "".Equals(value) || Values.Equal(row.Get(column), value);

        private static DateTimeOffset Ago(Row row) => DateTimeOffset.Now.AddMinutes(-Convert.ToDouble(row.Get("ago_minutes")));
    }
}
