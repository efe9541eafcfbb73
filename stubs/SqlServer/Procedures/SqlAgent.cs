// Part of the SQL Server stand-in: what the SQL monitor agent (049) asks a monitored server, from
// tables seeded in Seed/master/SqlAgent.json, Seed/msdb/SqlAgent.json and Seed/Sales/SqlAgent.json:
//   master: sys.databases, sys.master_files (size in 8 KB pages), dbo.errorlog (the error log)
//   msdb:   dbo.sysjobs, dbo.sysjobhistory, dbo.sysjobsteps, dbo.backupset
//   Sales:  dbo.Orders, read by the agent's SQL statements (usp_OrdersWaiting, usp_OrdersFailed)
// Times in the seed are given as minutes before now (ago_minutes: run, backup finish, log entry),
// so a seed stays as recent as it was written; rows a call writes (a started job) carry run_date
// and run_time. The statements answered are the agent's own (the jobs batch on
// xp_sqlagent_enum_jobs, the size and backup queries) and those of its job, backup, size and error
// log actions; sp_start_job, sp_update_job and the order checks are procedures.
using System;
using System.Collections.Generic;
using System.Linq;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class SqlAgent : ProcedureArea
    {
        public override void Register(Registry r)
        {
            // The agent's jobs batch: a row per job with its last run (step 0 of its history).
            r.Statement(@"SET NOCOUNT ON DECLARE @xp_results TABLE ?\(.*ORDER BY JobName", call =>
            {
                var msdb = call.Catalog.Get("msdb");
                var rs = new ResultSet();
                rs.AddColumn("JobName", typeof(string));
                rs.AddColumn("description", typeof(string));
                rs.AddColumn("Enabled", typeof(bool));
                rs.AddColumn("CurrentStatus", typeof(string));
                rs.AddColumn("CurrentStepNbr", typeof(int));
                rs.AddColumn("LastRunTime", typeof(DateTime));
                rs.AddColumn("LastRunStatus", typeof(string));
                rs.AddColumn("LastRunDuration", typeof(int));
                foreach (var job in msdb.Table("dbo.sysjobs").Rows.OrderBy(j => (string)j.Get("name")))
                {
                    var last = History(msdb, job).Where(h => Convert.ToInt32(h.Get("step_id")) == 0).OrderByDescending(h => Convert.ToInt32(h.Get("instance_id"))).FirstOrDefault();
                    var status = last == null ? (int?)null : Convert.ToInt32(last.Get("run_status"));
                    rs.Add(job.Get("name"), job.Get("description"), Convert.ToBoolean(job.Get("enabled")),
                        status == 2 || status == 4 ? "Inactive" : "Completed", 0,
                        last == null ? (object)null : RunTime(last),
                        status == null ? null : new[] { "Fail", "Success", "Retry", "Cancel", "In progress" }[status.Value],
                        last == null ? 0 : Seconds(Convert.ToInt32(last.Get("run_duration"))));
                }
                call.Result(rs);
            });

            // Sizes of every database but tempdb by file type (the size check), or of one database
            // (@databaseName, the size check form).
            r.Statement(@"SELECT DB_NAME\(mf\.database_id\) AS DatabaseName ?, ?\(sum\(mf\.size\) ?\* ?8\) ?/ ?1024 AS SizeMB.*", call =>
            {
                var master = call.Catalog.Get("master");
                var name = call.Text.Contains("@databaseName") ? (string)call["@databaseName"] : null;
                var rs = new ResultSet();
                foreach (var c in new[] { "DatabaseName", "type_desc", "recovery_model_desc", "collation_name", "state_desc", "user_access_desc" }) rs.AddColumn(c, typeof(string));
                rs.Columns.Insert(1, "SizeMB");
                rs.ColumnTypes.Insert(1, typeof(long));
                foreach (var db in master.Table("sys.databases").Rows.Where(d => !"tempdb".Equals((string)d.Get("name"), StringComparison.OrdinalIgnoreCase) && (name == null || name.Equals((string)d.Get("name"), StringComparison.OrdinalIgnoreCase))).OrderBy(d => (string)d.Get("name")))
                {
                    var files = master.Table("sys.master_files").Where("database_id", db.Get("database_id"));
                    foreach (var type in files.GroupBy(f => (string)f.Get("type_desc")).OrderByDescending(g => g.Sum(f => Convert.ToInt64(f.Get("size")))))
                        rs.Add(db.Get("name"), type.Sum(f => Convert.ToInt64(f.Get("size"))) * 8 / 1024, type.Key, db.Get("recovery_model_desc"), db.Get("collation_name"), db.Get("state_desc"), db.Get("user_access_desc"));
                }
                call.Result(rs);
            });

            // The last full backup of every database but tempdb (the backup check), oldest first.
            r.Statement(@"SELECT DB\.Name, MAX\(BS\.backup_finish_date\) AS last_db_backup_date FROM sys\.databases DB .*", call =>
            {
                var master = call.Catalog.Get("master");
                var msdb = call.Catalog.Get("msdb");
                var rows = master.Table("sys.databases").Rows
                    .Where(d => ((string)d.Get("name")).IndexOf("tempdb", StringComparison.OrdinalIgnoreCase) < 0)
                    .Select(d => new { Name = (string)d.Get("name"), Last = LastFullBackup(msdb, (string)d.Get("name")) })
                    .OrderBy(d => d.Last ?? DateTime.MinValue).ThenBy(d => d.Name);
                var rs = new ResultSet();
                rs.AddColumn("Name", typeof(string));
                rs.AddColumn("last_db_backup_date", typeof(DateTime));
                foreach (var d in rows) rs.Add(d.Name, d.Last);
                call.Result(rs);
            });

            // The last full backup of one database (the backup form).
            r.Statement(@"SELECT MAX\(backup_finish_date\) AS last_db_backup_date FROM msdb\.dbo\.backupset WHERE database_name = @databaseName AND type = 'D'", call =>
            {
                var rs = new ResultSet();
                rs.AddColumn("last_db_backup_date", typeof(DateTime));
                rs.Add(LastFullBackup(call.Catalog.Get("msdb"), (string)call["@databaseName"]));
                call.Result(rs);
            });

            // @@SERVERNAME is answered with the machine name and @@VERSION with a fixed text,
            // whereas SQL Server gives the instance's own server name (machine\instance for a
            // named instance) and its full version, edition and operating system line.
            r.Statement(@"SELECT @@SERVERNAME AS ServerName, @@VERSION AS Version", call =>
            {
                var rs = new ResultSet();
                rs.AddColumn("ServerName", typeof(string));
                rs.AddColumn("Version", typeof(string));
                rs.Add(Environment.MachineName, "Microsoft SQL Server (stand-in)");
                call.Result(rs);
            });

            // The current error log (xp_readerrorlog 0, 1, @filter): entries holding the filter.
            r.Statement(@"EXEC sys\.xp_readerrorlog 0, 1, @filter", call =>
            {
                var filter = (string)call["@filter"] ?? "";
                var rs = new ResultSet();
                rs.AddColumn("LogDate", typeof(DateTime));
                rs.AddColumn("ProcessInfo", typeof(string));
                rs.AddColumn("Text", typeof(string));
                foreach (var e in call.Catalog.Get("master").Table("dbo.errorlog").Rows.Where(e => ((string)e.Get("Text")).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                    rs.Add(Ago(e), e.Get("ProcessInfo"), e.Get("Text"));
                call.Result(rs);
            });

            r.Statement(@"SELECT COUNT\(\*\) AS Total FROM msdb\.dbo\.sysjobhistory h JOIN msdb\.dbo\.sysjobs j ON j\.job_id = h\.job_id WHERE j\.name = @jobName", call =>
            {
                var msdb = call.Catalog.Get("msdb");
                var job = Job(msdb, (string)call["@jobName"]);
                call.Result(ResultSet.Scalar("Total", job == null ? 0 : History(msdb, job).Count()));
            });

            // A page of a job's history, newest first.
            r.Statement(@"SELECT h\.instance_id, h\.job_id, j\.name AS job_name, .* FROM msdb\.dbo\.sysjobhistory h JOIN msdb\.dbo\.sysjobs j ON j\.job_id = h\.job_id WHERE j\.name = @jobName ORDER BY h\.instance_id DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY", call =>
            {
                var msdb = call.Catalog.Get("msdb");
                var job = Job(msdb, (string)call["@jobName"]);
                var rs = new ResultSet();
                foreach (var c in new[] { "instance_id:int", "job_id:guid", "job_name", "step_id:int", "step_name", "sql_message_id:int", "sql_severity:int", "message", "run_status:int", "run_datetime:date", "run_duration:int", "retries_attempted:int", "server" })
                {
                    var p = c.Split(':');
                    rs.AddColumn(p[0], p.Length == 1 ? typeof(string) : p[1] == "int" ? typeof(int) : p[1] == "guid" ? typeof(Guid) : typeof(DateTime));
                }
                var rows = job == null ? Enumerable.Empty<Row>() : History(msdb, job).OrderByDescending(h => Convert.ToInt32(h.Get("instance_id"))).Skip((int)call["@skip"]).Take((int)call["@take"]);
                foreach (var h in rows)
                    rs.Add(h.Get("instance_id"), new Guid((string)job.Get("job_id")), job.Get("name"), h.Get("step_id"), h.Get("step_name"), h.Get("sql_message_id") ?? 0, h.Get("sql_severity") ?? 0,
                        h.Get("message"), h.Get("run_status"), RunTime(h), h.Get("run_duration"), h.Get("retries_attempted") ?? 0, h.Get("server") ?? Environment.MachineName);
                call.Result(rs);
            });

            r.Statement(@"SELECT s\.step_id, s\.step_name, s\.last_run_outcome, s\.last_run_date, s\.last_run_time FROM msdb\.dbo\.sysjobsteps s JOIN msdb\.dbo\.sysjobs j ON j\.job_id = s\.job_id WHERE j\.name = @jobName ORDER BY s\.step_id", call =>
            {
                var msdb = call.Catalog.Get("msdb");
                var job = Job(msdb, (string)call["@jobName"]);
                var rs = new ResultSet();
                rs.AddColumn("step_id", typeof(int));
                rs.AddColumn("step_name", typeof(string));
                foreach (var c in new[] { "last_run_outcome", "last_run_date", "last_run_time" }) rs.AddColumn(c, typeof(int));
                if (job != null)
                    foreach (var s in Steps(msdb, job))
                        rs.Add(s.Get("step_id"), s.Get("step_name"), s.Get("last_run_outcome") ?? 5, s.Get("last_run_date") ?? 0, s.Get("last_run_time") ?? 0);
                call.Result(rs);
            });

            // Starts a job, from its first step or @step_name: the stand-in runs it at once, each
            // step succeeding, and writes its history and the steps' last run.
            r.Procedure("sp_start_job", call =>
            {
                var msdb = call.Catalog.Get("msdb");
                var name = call.Get<string>("@job_name");
                var job = Job(msdb, name) ?? throw new SqlErrorException(14262, "The specified @job_name ('" + name + "') does not exist.");
                var steps = Steps(msdb, job).ToList();
                var stepName = call.Get<string>("@step_name");
                if (stepName != null)
                    steps = steps.SkipWhile(s => !stepName.Equals((string)s.Get("step_name"), StringComparison.OrdinalIgnoreCase)).ToList();
                if (stepName != null && steps.Count == 0)
                    throw new SqlErrorException(14262, "The specified @step_name ('" + stepName + "') does not exist.");
                // SQL Server's sp_start_job only queues the job for SQL Server Agent and returns
                // at once, and the agent then follows each step's success and failure actions.
                // Here the job runs to its end inside the call: it goes through every step from
                // the chosen one onward in step_id order, marks each one succeeded and writes
                // run_duration 0.
                var now = DateTime.Now;
                var date = now.Year * 10000 + now.Month * 100 + now.Day;
                var time = now.Hour * 10000 + now.Minute * 100 + now.Second;
                var history = msdb.Table("dbo.sysjobhistory");
                foreach (var s in steps)
                {
                    AddHistory(history, job, Convert.ToInt32(s.Get("step_id")), (string)s.Get("step_name"), "Executed as user: " + call.User + ". The step succeeded.", date, time);
                    var table = msdb.Table("dbo.sysjobsteps");
                    table.Set(s, "last_run_outcome", 1);
                    table.Set(s, "last_run_date", date);
                    table.Set(s, "last_run_time", time);
                }
                AddHistory(history, job, 0, "(Job outcome)", "The job succeeded. The Job was invoked by User " + call.User + ".", date, time);
                Console.WriteLine("SQL Agent stand-in: started job '{0}'{1}", name, stepName == null ? "" : " at step '" + stepName + "'");
            });

            r.Procedure("sp_update_job", call =>
            {
                var msdb = call.Catalog.Get("msdb");
                var name = call.Get<string>("@job_name");
                var job = Job(msdb, name) ?? throw new SqlErrorException(14262, "The specified @job_name ('" + name + "') does not exist.");
                // Only @enabled is applied. Every other sp_update_job argument, such as @new_name
                // or @description, is ignored, while SQL Server would change that property of the
                // job.
                if (call.Has("@enabled")) msdb.Table("dbo.sysjobs").Set(job, "enabled", Convert.ToInt32(call["@enabled"]) != 0);
            });

            // The agent's SQL statements: the number of waiting orders as a warning (a positive
            // return status) and of failed orders as an error (a negative one).
            r.Procedure("usp_OrdersWaiting", call => Orders(call, "Waiting", 1));
            r.Procedure("usp_OrdersFailed", call => Orders(call, "Failed", -1));
        }

        private static void Orders(Call call, string status, int sign)
        {
            var count = call.Table("dbo.Orders").Where("Status", status).Count();
            call.Result(ResultSet.Scalar("", string.Format("{0} {1} order(s)", count, status.ToLowerInvariant())));
            call.ReturnStatus = sign * count;
        }

        private static Row Job(Database msdb, string name) =>
            msdb.Table("dbo.sysjobs").Rows.FirstOrDefault(j => string.Equals((string)j.Get("name"), name, StringComparison.OrdinalIgnoreCase));

        private static IEnumerable<Row> History(Database msdb, Row job) => msdb.Table("dbo.sysjobhistory").Where("job_id", job.Get("job_id"));

        private static IEnumerable<Row> Steps(Database msdb, Row job) =>
            msdb.Table("dbo.sysjobsteps").Where("job_id", job.Get("job_id")).OrderBy(s => Convert.ToInt32(s.Get("step_id")));

        private static void AddHistory(Table history, Row job, int stepId, string stepName, string message, int date, int time)
        {
            history.Insert(new Dictionary<string, object>
            {
                { "instance_id", history.Rows.Count == 0 ? 1 : history.Rows.Max(h => Convert.ToInt32(h.Get("instance_id"))) + 1 },
                { "job_id", job.Get("job_id") }, { "step_id", stepId }, { "step_name", stepName }, { "message", message },
                { "run_status", 1 }, { "run_date", date }, { "run_time", time }, { "run_duration", 0 }
            });
        }

        private static DateTime? LastFullBackup(Database msdb, string database)
        {
            var backups = msdb.Table("dbo.backupset").Where("database_name", database).Where(b => "D".Equals((string)b.Get("type"))).Select(Ago).ToList();
            return backups.Count == 0 ? (DateTime?)null : backups.Max();
        }

        /// <summary>A seeded row's time: ago_minutes before now.</summary>
        private static DateTime Ago(Row row) => DateTime.Now.AddMinutes(-Convert.ToDouble(row.Get("ago_minutes")));

        /// <summary>A history row's run: run_date and run_time (yyyymmdd, hhmmss), or ago_minutes.</summary>
        private static DateTime RunTime(Row h)
        {
            if (h.Get("run_date") == null) return Ago(h);
            int date = Convert.ToInt32(h.Get("run_date")), time = Convert.ToInt32(h.Get("run_time"));
            return new DateTime(date / 10000, date / 100 % 100, date % 100, time / 10000, time / 100 % 100, time % 100);
        }

        private static int Seconds(int hhmmss) => hhmmss / 10000 * 3600 + hhmmss / 100 % 100 * 60 + hhmmss % 100;
    }
}
