/*
 * Runs the SQL checks and actions of SqlSourceHelper against one Connection. Instance and SSIS add
 * resources to a Source, other methods return rows such as job history, steps, database sizes and
 * SSIS executions, and RunSqlJob, RunJobAtStep and UpdateSqlJob change SQL Agent jobs. Every query
 * goes through Read, which opens a new SqlConnection per call and hands each row to a callback.
 * Every procedure goes through Execute, which turns a non-zero return status into an exception,
 * and both build their command in Command with named parameters. Job history and SSIS executions
 * are paged in SQL with OFFSET/FETCH, the error log in memory, and SSIS reuses
 * SSISPackageExecutions to fetch a package's latest run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.SQL.Models;
using CYNOVIK.MonitorAgent.SQL.Models.Settings;
using CYNOVIK.MonitorAgent.SQL.Models.Settings.Interfaces;
using CYNOVIK.MonitorAgent.SQL.Models.SSISDB;
using CYNOVIK.MonitorAgent.SQL.Models.ViewModels;

namespace CYNOVIK.MonitorAgent.SQL.Helpers
{
    /// <summary>
    /// The actions and the SSIS and instance checks of SqlSourceHelper: each runs its statement on
    /// the connection's server, against SQL Server's own views and procedures (msdb's SQL Agent
    /// tables and procedures, sys.master_files, msdb.dbo.backupset, the error log through
    /// sys.xp_readerrorlog, the SSISDB catalog), with its values as parameters.
    /// </summary>
    public partial class SqlSourceHelper
    {
        /// <summary>
        /// One resource for the instance (category SQL Instance): Ok with the server's name and
        /// version when it answers, Error with the failure otherwise.
        /// </summary>
        public void Instance(Source source, Connection connection)
        {
            // The resource gets its status only after the query returns or fails, and it is added
            // to the source either way.
            var resource = new Resource { Name = connection.Name, ApplicationId = connection.ApplicationId, CategoryId = (int)SqlCategoryId.SQL_INSTANCE, Description = connection.Description };
            try
            {
                // A connection or query failure throws here and becomes an Error resource in the
                // catch. A success that returns no row leaves LogText unset but is still Ok.
                Read(connection, "SELECT @@SERVERNAME AS ServerName, @@VERSION AS Version", null, reader =>
                {
                    resource.LogText = $"Server '{reader["ServerName"]}': {reader["Version"]}";
                });
                resource.StatusCode = ResourceStatusCode.Ok;
            }
            catch (Exception e)
            {
                LogError($"SQL instance check failed for connection '{connection.Name}'", e);
                resource.StatusCode = ResourceStatusCode.Error;
                resource.LogText = e.Message;
            }

            source.Resources.Add(resource);
        }

        /// <summary>
        /// The last execution of each specific SSIS package (category SSIS) from the SSISDB
        /// catalog: a failed or ended-unexpectedly run is an Error; a run older than the error or
        /// warning time span, or longer than DurationError or DurationWarning minutes, is an Error
        /// or a Warning.
        /// </summary>
        public void SSIS(Source source, Connection connection)
        {
            // A null SpecificSSIS list means there are no packages to check.
            foreach (var package in connection.SSIS.SpecificSSIS ?? new List<SpecificSSIS>())
            {
                // ViewSSISExecutions reads the package as the row's name and "<server>/<folder>/<project>"
                // as its application: each project is an application of the source.
                var applicationName = $"{connection.Name}/{package.FolderName}/{package.ProjectName}";
                // Applications are found or created by name. A new one gets the highest existing
                // ApplicationId plus one, or 1 when the source has none, so ids 1 and 3 give 4.
                var application = source.Applications.FirstOrDefault(a => a.Name == applicationName);
                if (application == null)
                    source.Applications.Add(application = new Application { ApplicationId = source.Applications.Select(a => a.ApplicationId).DefaultIfEmpty(0).Max() + 1, Name = applicationName });
                var resource = new Resource
                {
                    Name = package.PackageName,
                    ApplicationId = application.ApplicationId,
                    CategoryId = (int)SqlCategoryId.SSIS,
                    Description = package.Description,
                    StatusCode = ResourceStatusCode.Unknown
                };
                // The resource is added before the query runs, so a package whose check throws
                // still appears, as Error.
                source.Resources.Add(resource);
                try
                {
                    // Page 1 of size 1 is the newest execution, because SSISPackageExecutions
                    // orders by execution_id descending.
                    var last = SSISPackageExecutions(package.FolderName, package.ProjectName, package.PackageName, connection, 1, 1).FirstOrDefault();
                    if (last == null)
                    {
                        // A package with no recorded execution is a Warning, and continue keeps
                        // that status for this resource.
                        resource.StatusCode = ResourceStatusCode.Warning;
                        resource.LogText = "The package has never been executed.";
                        continue;
                    }

                    // Age counts from the start of the last run, not its end. A run that started
                    // 26 hours ago, checked against an ErrorTimeSpan of '1.00:00:00', is Error.
                    var age = DateTimeOffset.Now - last.StartTime;
                    resource.LogText = $"Last execution {last.StartTime:yyyy-MM-dd HH:mm:ss}: {last.StatusName}, {last.Duration}.";
                    // Every Error condition is tested before any Warning one. An empty time span
                    // string or a zero duration turns its check off. TimeSpan.Parse throws on a
                    // malformed setting, and the catch reports that as Error on this package.
                    if (last.Status == 4 || last.Status == 6
                        || (!string.IsNullOrEmpty(package.ErrorTimeSpan) && age > TimeSpan.Parse(package.ErrorTimeSpan))
                        || (package.DurationError > 0 && last.Duration.TotalMinutes > package.DurationError))
                        resource.StatusCode = ResourceStatusCode.Error;
                    else if ((!string.IsNullOrEmpty(package.WarningTimeSpan) && age > TimeSpan.Parse(package.WarningTimeSpan))
                        || (package.DurationWarning > 0 && last.Duration.TotalMinutes > package.DurationWarning))
                        resource.StatusCode = ResourceStatusCode.Warning;
                    else
                        resource.StatusCode = ResourceStatusCode.Ok;
                }
                catch (Exception e)
                {
                    // One package's failure is logged and recorded on its own resource, and the
                    // loop goes on with the next package.
                    LogError($"SSIS check failed for '{resource.Name}'", e);
                    resource.StatusCode = ResourceStatusCode.Error;
                    resource.LogText = e.Message;
                }
            }
        }

        /// <summary>
        /// The size of the database's data (ROWS) and log (LOG) files, in MB.
        /// </summary>
        public List<DatabaseSize> GetDatabaseSize(string databaseName, Connection connection)
        {
            var sizes = new List<DatabaseSize>();
            // sys.master_files counts size in 8 KB pages, so SUM*8/1024 is MB: 12800 pages is 100
            // MB. Grouping by type_desc gives one row per file type, with the database's
            // properties repeated on each row. An unknown name returns an empty list.
            Read(connection,
                @"SELECT DB_NAME(mf.database_id) AS DatabaseName, (SUM(mf.size) * 8) / 1024 AS SizeMB, mf.type_desc, db.recovery_model_desc, db.collation_name, db.state_desc, db.user_access_desc
FROM sys.master_files mf JOIN sys.databases db ON mf.database_id = db.database_id
WHERE db.name = @databaseName
GROUP BY mf.database_id, mf.type_desc, db.recovery_model_desc, db.collation_name, db.state_desc, db.user_access_desc",
                new Dictionary<string, object> { { "@databaseName", databaseName } },
                reader => sizes.Add(new DatabaseSize
                {
                    DatabaseName = $"{reader["DatabaseName"]}",
                    Size = Convert.ToInt64(reader["SizeMB"]),
                    FileType = $"{reader["type_desc"]}",
                    RecoveryModelDesc = $"{reader["recovery_model_desc"]}",
                    CollationName = $"{reader["collation_name"]}",
                    StateDesc = $"{reader["state_desc"]}",
                    UserAccessDesc = $"{reader["user_access_desc"]}"
                }));
            return sizes;
        }

        /// <summary>
        /// The finish time of the database's last full backup; DateTime.MinValue when there is
        /// none.
        /// </summary>
        public DateTime BackUp(string databaseName, Connection connection)
        {
            // Stays MinValue when MAX comes back NULL, which is what MAX returns when the database
            // has no full backup rows.
            var last = DateTime.MinValue;
            Read(connection,
                "SELECT MAX(backup_finish_date) AS last_db_backup_date FROM msdb.dbo.backupset WHERE database_name = @databaseName AND type = 'D'",
                new Dictionary<string, object> { { "@databaseName", databaseName } },
                reader =>
                {
                    if (reader["last_db_backup_date"] != DBNull.Value)
                        last = Convert.ToDateTime(reader["last_db_backup_date"]);
                });
            return last;
        }

        /// <summary>
        /// One page of the current SQL Server error log (sys.xp_readerrorlog), newest first,
        /// entries holding the filter text only when one is given.
        /// </summary>
        public List<ServerLogEntry> ServerLog(Connection connection, int page, int pageSize, string filter)
        {
            // The whole filtered log is read and sorted, then paged in memory. A page below 1
            // counts as 1, so page 3 of size 50 skips 100 entries.
            return ReadErrorLog(connection, filter).Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize).ToList();
        }

        /// <summary>
        /// The number of entries ServerLog pages through.
        /// </summary>
        public int ServerLogCount(Connection connection, string filter)
        {
            // Counts a fresh read of the same filtered log, so the total matches what ServerLog
            // pages through for that filter.
            return ReadErrorLog(connection, filter).Count;
        }

        private List<ServerLogEntry> ReadErrorLog(Connection connection, string filter)
        {
            var entries = new List<ServerLogEntry>();
            // A null filter is sent as an empty string, not as DBNull.
            Read(connection, "EXEC sys.xp_readerrorlog 0, 1, @filter",
                new Dictionary<string, object> { { "@filter", filter ?? "" } },
                reader => entries.Add(new ServerLogEntry
                {
                    LogDateTime = Convert.ToDateTime(reader["LogDate"]),
                    ProcessInfo = $"{reader["ProcessInfo"]}",
                    Text = $"{reader["Text"]}"
                }));
            // Sorted newest first here, whatever order the procedure returns, so page 1 of
            // ServerLog holds the latest entries.
            return entries.OrderByDescending(e => e.LogDateTime).ToList();
        }

        /// <summary>
        /// The number of the job's history rows (msdb.dbo.sysjobhistory, every step).
        /// </summary>
        public int JobHistoryCount(string jobName, Connection connection)
        {
            var count = 0;
            // Counts the same rows JobHistory pages through, so a caller can work out the number
            // of pages.
            Read(connection,
                "SELECT COUNT(*) AS Total FROM msdb.dbo.sysjobhistory h JOIN msdb.dbo.sysjobs j ON j.job_id = h.job_id WHERE j.name = @jobName",
                new Dictionary<string, object> { { "@jobName", jobName } },
                reader => count = Convert.ToInt32(reader["Total"]));
            return count;
        }

        /// <summary>
        /// One page of the job's history, newest first.
        /// </summary>
        public List<JobHistory> JobHistory(string jobName, Connection connection, int page, int pageSize)
        {
            var history = new List<JobHistory>();
            // Paged in SQL: instance_id descending puts the newest first, and OFFSET skips
            // (page-1)*pageSize rows, with a page below 1 treated as 1. msdb.dbo.agent_datetime
            // joins the integer run_date and run_time into one datetime.
            Read(connection,
                @"SELECT h.instance_id, h.job_id, j.name AS job_name, h.step_id, h.step_name, h.sql_message_id, h.sql_severity, h.message, h.run_status,
       msdb.dbo.agent_datetime(h.run_date, h.run_time) AS run_datetime, h.run_duration, h.retries_attempted, h.server
FROM msdb.dbo.sysjobhistory h JOIN msdb.dbo.sysjobs j ON j.job_id = h.job_id
WHERE j.name = @jobName
ORDER BY h.instance_id DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY",
                new Dictionary<string, object> { { "@jobName", jobName }, { "@skip", (Math.Max(page, 1) - 1) * pageSize }, { "@take", pageSize } },
                reader =>
                {
                    // run_duration is HHMMSS as a number.
                    var duration = Convert.ToInt32(reader["run_duration"]);
                    // The duration's digits split as hours, minutes and seconds, so 12345 is 1 h
                    // 23 min 45 s. Hours above 23 carry into the TimeSpan's days.
                    history.Add(new JobHistory
                    {
                        InstanceId = Convert.ToInt32(reader["instance_id"]),
                        JobId = (Guid)reader["job_id"],
                        JobName = $"{reader["job_name"]}",
                        StepId = Convert.ToInt32(reader["step_id"]),
                        StepName = $"{reader["step_name"]}",
                        SQLMessageId = Convert.ToInt32(reader["sql_message_id"]),
                        SQLSeverity = Convert.ToInt32(reader["sql_severity"]),
                        Message = $"{reader["message"]}",
                        RunStatus = Convert.ToInt32(reader["run_status"]),
                        RunDate = Convert.ToDateTime(reader["run_datetime"]),
                        RunDuration = new TimeSpan(duration / 10000, duration / 100 % 100, duration % 100),
                        RetriesAttempted = Convert.ToInt32(reader["retries_attempted"]),
                        Server = $"{reader["server"]}"
                    });
                });
            return history;
        }

        /// <summary>
        /// The job's steps (msdb.dbo.sysjobsteps) with the outcome of each one's last run.
        /// </summary>
        public List<Step> GetJobSteps(string jobName, Connection connection)
        {
            var steps = new List<Step>();
            Read(connection,
                @"SELECT s.step_id, s.step_name, s.last_run_outcome, s.last_run_date, s.last_run_time
FROM msdb.dbo.sysjobsteps s JOIN msdb.dbo.sysjobs j ON j.job_id = s.job_id
WHERE j.name = @jobName
ORDER BY s.step_id",
                new Dictionary<string, object> { { "@jobName", jobName } },
                reader =>
                {
                    // last_run_outcome sets exactly one flag: 0 failed, 1 succeeded, 2 retry, 3
                    // canceled, and anything higher unknown.
                    var outcome = Convert.ToInt32(reader["last_run_outcome"]);
                    var date = Convert.ToInt32(reader["last_run_date"]);
                    var time = Convert.ToInt32(reader["last_run_time"]);
                    // Date and time are yyyymmdd and hhmmss integers split by division, so a time
                    // of 93005 is 09:30:05. A date of 0 gives DateTime.MinValue instead of
                    // throwing in the DateTime constructor.
                    steps.Add(new Step
                    {
                        StepNumber = Convert.ToInt32(reader["step_id"]),
                        Name = $"{reader["step_name"]}",
                        OutcomeFailed = outcome == 0,
                        OutcomeSucceeded = outcome == 1,
                        OutcomeRetry = outcome == 2,
                        OutcomeCanceled = outcome == 3,
                        OutcomeUnknow = outcome > 3,
                        Lastrun = date == 0 ? DateTime.MinValue : new DateTime(date / 10000, date / 100 % 100, date % 100, time / 10000, time / 100 % 100, time % 100)
                    });
                });
            return steps;
        }

        /// <summary>
        /// The job's description in msdb.
        /// </summary>
        public string JobDescription(Connection connection, string jobName)
        {
            // Stays null when no job has that name; if several rows come back, the last one read
            // wins.
            string description = null;
            Read(connection, "SELECT description FROM msdb.dbo.sysjobs WHERE name = @jobName",
                new Dictionary<string, object> { { "@jobName", jobName } },
                reader => description = $"{reader["description"]}");
            return description;
        }

        /// <summary>
        /// Starts the job (msdb.dbo.sp_start_job).
        /// </summary>
        public void RunSqlJob(string jobName, Connection connection)
        {
            // Execute throws InvalidOperationException on a non-zero return status. sp_start_job
            // starts the job and returns without waiting for it to finish.
            Execute(connection, "msdb.dbo.sp_start_job", new Dictionary<string, object> { { "@job_name", jobName } });
        }

        /// <summary>
        /// Starts the job at the named step (msdb.dbo.sp_start_job @step_name).
        /// </summary>
        public void RunJobAtStep(string jobName, string stepName, Connection connection)
        {
            Execute(connection, "msdb.dbo.sp_start_job", new Dictionary<string, object> { { "@job_name", jobName }, { "@step_name", stepName } });
        }

        /// <summary>
        /// Enables or disables the job (msdb.dbo.sp_update_job @enabled).
        /// </summary>
        public void UpdateSqlJob(string jobName, bool enabled, Connection connection)
        {
            // The bool is sent as 1 or 0 for the procedure's @enabled.
            Execute(connection, "msdb.dbo.sp_update_job", new Dictionary<string, object> { { "@job_name", jobName }, { "@enabled", enabled ? 1 : 0 } });
        }

        /// <summary>
        /// The number of executions of the package in the SSISDB catalog; an empty project or
        /// package name matches every one.
        /// </summary>
        public int SSISPackageExecutionsCount(string folder, string project, string package, Connection connection)
        {
            var count = 0;
            // Uses the same filter as SSISPackageExecutions, so the count matches the rows it
            // pages through.
            Read(connection,
                @"SELECT COUNT(*) AS Total FROM SSISDB.catalog.executions
WHERE folder_name = @folder AND (@project = '' OR project_name = @project) AND (@package = '' OR package_name = @package)",
                Package(folder, project, package),
                reader => count = Convert.ToInt32(reader["Total"]));
            return count;
        }

        /// <summary>
        /// One page of the package's executions, newest first, each with its event messages.
        /// </summary>
        public List<SSISHistory> SSISPackageExecutions(string folder, string project, string package, Connection connection, int page, int pageSize)
        {
            var executions = new List<SSISHistory>();
            var parameters = Package(folder, project, package);
            // Paging values are added to the filter dictionary, and a page below 1 counts as 1:
            // page 2 of size 20 skips 20 rows.
            parameters["@skip"] = (Math.Max(page, 1) - 1) * pageSize;
            parameters["@take"] = pageSize;
            Read(connection,
                @"SELECT execution_id, folder_name, project_name, package_name, status, start_time, end_time, machine_name
FROM SSISDB.catalog.executions
WHERE folder_name = @folder AND (@project = '' OR project_name = @project) AND (@package = '' OR package_name = @package)
ORDER BY execution_id DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY",
                parameters,
                reader =>
                {
                    // A NULL start_time becomes MinValue. A NULL end_time is taken as now, so an
                    // execution without an end keeps a growing Duration, and SSIS can flag it
                    // against DurationError.
                    var start = reader["start_time"] == DBNull.Value ? DateTimeOffset.MinValue : (DateTimeOffset)reader["start_time"];
                    var end = reader["end_time"] == DBNull.Value ? DateTimeOffset.Now : (DateTimeOffset)reader["end_time"];
                    executions.Add(new SSISHistory
                    {
                        ExecutionId = Convert.ToInt64(reader["execution_id"]),
                        FolderName = $"{reader["folder_name"]}",
                        ProjectName = $"{reader["project_name"]}",
                        PackageName = $"{reader["package_name"]}",
                        Status = Convert.ToInt32(reader["status"]),
                        StartTime = start,
                        EndTime = end,
                        Duration = end - start,
                        Machine = $"{reader["machine_name"]}"
                    });
                });

            // Messages are fetched after the executions reader has closed, with one further query
            // per execution. Only OnError and OnWarning messages are kept, in event_message_id
            // order.
            foreach (var execution in executions)
            {
                execution.SSISMessageViewModel = new List<SSISMessageViewModel>();
                Read(connection,
                    @"SELECT event_message_id, operation_id, message_type, message_time, message, message_source_name, subcomponent_name, execution_path, message_code
FROM SSISDB.catalog.event_messages WHERE operation_id = @executionId AND message_type IN (@error, @warning) ORDER BY event_message_id",
                    new Dictionary<string, object> { { "@executionId", execution.ExecutionId }, { "@error", (int)SSISMessageTypes.OnError }, { "@warning", (int)SSISMessageTypes.OnWarning } },
                    reader => execution.SSISMessageViewModel.Add(new SSISMessageViewModel
                    {
                        EventMessageId = Convert.ToInt64(reader["event_message_id"]),
                        OperationId = Convert.ToInt64(reader["operation_id"]),
                        MessageType = Convert.ToInt16(reader["message_type"]),
                        MessageTime = (DateTimeOffset)reader["message_time"],
                        Message = $"{reader["message"]}",
                        MessageSourceName = $"{reader["message_source_name"]}",
                        SubcomponentName = $"{reader["subcomponent_name"]}",
                        ExecutionPath = $"{reader["execution_path"]}",
                        MessageCode = reader["message_code"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["message_code"])
                    }));
            }

            return executions;
        }

        private static Dictionary<string, object> Package(string folder, string project, string package)
        {
            return new Dictionary<string, object> { { "@folder", folder ?? "" }, { "@project", project ?? "" }, { "@package", package ?? "" } };
        }

        /// <summary>
        /// Runs the statement with its parameters and hands each row to the reader.
        /// </summary>
        private static void Read(ConnectionBase connection, string sql, Dictionary<string, object> parameters, Action<SqlDataReader> row)
        {
            // A new connection is made per statement and is closed when the using block ends, even
            // if the row callback throws. Errors from opening, executing or the callback all reach
            // the caller.
            using (var sqlConn = new SqlConnection(connection.ConnectionString))
            using (var sqlCommand = Command(sqlConn, sql, CommandType.Text, parameters))
            {
                sqlConn.Open();
                using (var reader = sqlCommand.ExecuteReader())
                {
                    while (reader.Read())
                        row(reader);
                }
            }
        }

        /// <summary>
        /// Runs the stored procedure with its parameters; a non-zero return status throws.
        /// </summary>
        private static void Execute(ConnectionBase connection, string procedure, Dictionary<string, object> parameters)
        {
            using (var sqlConn = new SqlConnection(connection.ConnectionString))
            using (var sqlCommand = Command(sqlConn, procedure, CommandType.StoredProcedure, parameters))
            {
                // The return value parameter is added after the input parameters from Command, and
                // its Value is read only after ExecuteNonQuery completes.
                var returnValue = sqlCommand.Parameters.Add("@RETURN_VALUE", SqlDbType.Int);
                returnValue.Direction = ParameterDirection.ReturnValue;
                sqlConn.Open();
                sqlCommand.ExecuteNonQuery();
                // A return value that is not an int counts as success; only a non-zero int throws.
                if (returnValue.Value is int status && status != 0)
                    throw new InvalidOperationException($"{procedure} returned {status}.");
            }
        }

        private static SqlCommand Command(SqlConnection sqlConn, string text, CommandType type, Dictionary<string, object> parameters)
        {
            var sqlCommand = sqlConn.CreateCommand();
            sqlCommand.CommandText = text;
            sqlCommand.CommandType = type;
            // A null dictionary adds no parameters. AddWithValue infers each SQL type from the
            // .NET value.
            foreach (var parameter in parameters ?? new Dictionary<string, object>())
                sqlCommand.Parameters.AddWithValue(parameter.Key, parameter.Value);
            return sqlCommand;
        }
    }
}
