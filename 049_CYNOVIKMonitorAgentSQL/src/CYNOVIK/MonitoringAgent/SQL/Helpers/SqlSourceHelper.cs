/*
 * Runs four kinds of health checks against a SQL Server instance described by a Connection: SQL
 * Agent job outcomes, database file sizes, full-backup age and configured ad-hoc statements. Each
 * check records its results as Resource entries in the given Source's Resources list. Each method
 * opens its own SqlConnection and reads rows, adding one Resource per row or per statement before
 * grading it Ok, Warning or Critical. A matching per-item entry (specific job, size check or
 * backup) replaces the connection-wide thresholds, application id and category for that item.
 * Exceptions raised while querying and grading are caught inside each method, logged through the
 * inherited logger and reported on a summary Resource or on the item's own Resource.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.SQL.Models;
using CYNOVIK.MonitorAgent.SQL.Models.Settings;

namespace CYNOVIK.MonitorAgent.SQL.Helpers
{
    using System.Data.SqlClient;
    public partial class SqlSourceHelper : VALRITO. Libraries.Service.Loggers.Log4NetLogger
    {
        /// <summary>
        /// SQL SourceHelper constructor.
        /// </summary>
        /// <param name="settings">The <see cref="VALRITO.Libraries.Service.Contracts.IServiceSettings"/></param>
        /// <returns>None</returns>
        public SqlSourceHelper (ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings) : base(ref settings, "SqlSourceHelper") { }

        /// <summary>
        /// Method to check if jobs are executed in a timely fashion.
        /// </summary>
        /// <param name="source">The <see cref="IM.Libraries.Contracts.DataContracts.Source"/></param>
        /// <param name="connection">The <see cref="IM.MonitorAgent.SQL.Models.Connection"/></param>
        /// <returns>None</returns>
        public void Jobs(Source source, Connection connection)
        {
            // Connection-level summary resource for the job check; only the catch blocks add it to
            // the source, so a run without exceptions reports one resource per job and none for
            // the instance as a whole.
            var resource = new Resource { ApplicationId = connection.Job.ApplicationId, CategoryId = 2, StatusCode = ResourceStatusCode.Unknown, Name = "SQL Jobs", Description = $"SQL Jobs for instance with connection name='{connection.Name}', ApplicationId='{connection.Job.ApplicationId}'." };
            try
            {
                // A fresh connection per call; the using blocks dispose the reader, command and
                // connection before control reaches either catch block below.
                using (var sqlConn = new SqlConnection(connection.ConnectionString))
                {
                    using (var sqlCommand = sqlConn.CreateCommand())
                    {
                        // Logged before Open, so the timeout shown is the one taken from the
                        // connection string.
                        LogDebug($"Using Connection with name='{connection.Name}', Connection timeout = '{sqlConn.ConnectionTimeout}'.");
                        // With the custom flag the statement text comes from Helpers.SqlStatements
                        // under the key JobHistory.sql; it must return the columns the loop reads
                        // (JobName, Description, LastRunStatus, LastRunTime, LastRunDuration,
                        // CurrentStatus, Enabled), or the reader indexer throws and the generic
                        // catch reports the run as Critical.
                        if (connection.Job.UseCustomSqlStatementForConnection)
                        {
                            string sql = "";
                            // Get the Sql statement first
                            try
                            {
                                sql = Helpers.SqlStatements.Get("JobHistory.sql");
                            }
                            catch
                            {
                                // The rethrow passes any lookup failure straight to the outer
                                // generic catch, which reports it on the summary resource.
                                throw;
                            }

                            sqlCommand.CommandText = sql;
                        }
                        else
                        {
                            // Built-in query: takes the jobs returned by xp_sqlagent_enum_jobs and
                            // left-pads run times to six digits (93000 becomes '093000') so the
                            // substring slicing reads HH, MM and SS correctly. It then joins the
                            // job-outcome history row (step_id 0) matching the last run date and
                            // time. run_duration is decoded from packed digits into seconds, e.g.
                            // 12345 means 1 h 23 min 45 s: 1*3600 + 23*60 + 45 = 5025.
                            sqlCommand.CommandText =
    @"SET  NOCOUNT ON
DECLARE @xp_results TABLE(

                      job_id uniqueidentifier NOT NULL,
                      last_run_date nvarchar(20) NOT NULL,
                      last_run_time nvarchar(20) NOT NULL,
                      next_run_date nvarchar(20) NOT NULL,
                      next_run_time nvarchar(20) NOT NULL,
                      next_run_schedule_id INT NOT NULL,
                      requested_to_run INT NOT NULL,
                      request_source INT NOT NULL,
                      request_source_id sysname
                            COLLATE database_default NULL,
                      running INT NOT NULL,
                      current_step INT NOT NULL,
                      current_retry_attempt INT NOT NULL,
                      job_state INT NOT NULL
                   )

DECLARE @job_owner   sysname
SET @job_owner = suser_sname()
INSERT INTO @xp_results
  EXECUTE sys.xp_sqlagent_enum_jobs 1, @job_owner

UPDATE @xp_results

  SET last_run_time = right('000000' + last_run_time, 6),
      next_run_time = right('000000' + next_run_time, 6)

SELECT j.name AS JobName,
      j.description,
      j.enabled AS Enabled,
      CASE x.running
         WHEN 1
         THEN
            'Running'
         ELSE
            CASE h.run_status
               WHEN 2 THEN 'Inactive'
               WHEN 4 THEN 'Inactive'
               ELSE 'Completed'
            END
      END
         AS CurrentStatus,
      coalesce (x.current_step, 0) AS CurrentStepNbr,
      CASE
         WHEN x.last_run_date > 0
         THEN
            convert (datetime,
                       substring (x.last_run_date, 1, 4)
                     +'-'
                     + substring(x.last_run_date, 5, 2)
                     + '-'
                     + substring(x.last_run_date, 7, 2)
                     + ' '
                     + substring(x.last_run_time, 1, 2)
                     + ':'
                     + substring(x.last_run_time, 3, 2)
                     + ':'
                     + substring(x.last_run_time, 5, 2)
                     + '.000',
                     121
            )
         ELSE
            NULL
      END
         AS LastRunTime,
      CASE h.run_status
         WHEN 0 THEN 'Fail'
         WHEN 1 THEN 'Success'
         WHEN 2 THEN 'Retry'
         WHEN 3 THEN 'Cancel'
         WHEN 4 THEN 'In progress'
      END
         AS LastRunStatus,
      CASE
         WHEN h.run_duration > 0
         THEN
              (h.run_duration / 1000000) * (3600 * 24)
            + (h.run_duration / 10000 % 100) * 3600
            + (h.run_duration / 100 % 100) * 60
            + (h.run_duration % 100)
         ELSE
            0
      END
         AS LastRunDuration
 FROM          @xp_results x
            LEFT JOIN
               msdb.dbo.sysjobs j
            ON x.job_id = j.job_id
      LEFT JOIN
         msdb.dbo.sysjobhistory h
      ON x.job_id = h.job_id
         AND x.last_run_date = h.run_date
         AND x.last_run_time = h.run_time
         AND h.step_id = 0
ORDER BY JobName";
                        }

                        sqlCommand.CommandType = CommandType.Text;
                        sqlCommand.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;

                        // Open comes after the command is fully prepared; connection and login
                        // failures surface here as SqlException and go to the first catch.
                        sqlConn.Open();
                        using (SqlDataReader reader = sqlCommand.ExecuteReader())
                        {
                            // Call Read before accessing data. 
                            while (reader.Read())
                            {
                                // Each row gets its own resource, pre-filled with the
                                // connection-wide application id and category 2; it is added to
                                // the source before its remaining fields are filled in.
                                var sqlJobResource = new Resource { ApplicationId = connection.Job.ApplicationId, CategoryId = 2, StatusCode = ResourceStatusCode.Unknown };

                                // With the connection-wide job check enabled every job is
                                // reported; when it is disabled, only jobs named in SpecificJobs
                                // are added, in the branch below.
                                if (connection.Job.Enabled)
                                {
                                    source.Resources.Add(sqlJobResource);
                                }

                                // Name and Description are formatted through interpolation, so a
                                // DBNull column becomes an empty string instead of throwing.
                                sqlJobResource.Name = $"{reader["JobName"]}";
                                sqlJobResource.Description = $"{reader["Description"]}";

                                // A job with no history row for its last run yields an empty
                                // LastRunStatus here, which counts as not 'Success' below and
                                // makes the job Critical unless a later branch changes it.
                                string LastRunStatus = $"{reader["LastRunStatus"]}";
                                string LastRunTimeString = $"{reader["LastRunTime"]}";
                                // DateTime.MinValue is the 'never ran' marker: every age check
                                // below skips a last-run time equal to it.
                                DateTime LastRunTime = DateTime.MinValue;
                                if (!String.IsNullOrEmpty(LastRunTimeString))
                                {
                                    // The column value was formatted with the current culture by
                                    // the interpolation above, and Parse reads it back with the
                                    // same culture.
                                    LastRunTime = DateTime.Parse(LastRunTimeString);
                                }
                                // The built-in query returns 0 when there is no positive duration,
                                // so this parse fails only if a custom statement returns NULL or a
                                // non-integer; the FormatException then ends the whole loop
                                // through the generic catch.
                                int LastRunDuration = int.Parse(reader["LastRunDuration"].ToString());


                                // First grading pass, based only on the last outcome; later
                                // branches may overwrite both StatusCode and LogText, so this
                                // result stands only when no threshold fires.
                                if (LastRunStatus != "Success")
                                {
                                    sqlJobResource.StatusCode = ResourceStatusCode.Critical;
                                    sqlJobResource.LogText = $"There is a problem with SQL job '{sqlJobResource.Name}'. Last operation state='{LastRunStatus}'. CurrentStatus='{reader["CurrentStatus"]}'. Last Run='{LastRunTime}', Took '{LastRunDuration}' seconds";
                                }
                                else
                                {
                                    sqlJobResource.StatusCode = ResourceStatusCode.Ok;
                                    // Convert.ToBoolean reads the bit column as a bool; a NULL
                                    // Enabled value, possible because sysjobs is left-joined,
                                    // throws InvalidCastException and ends the loop.
                                    sqlJobResource.LogText = $"Last run='{LastRunTime}' took '{LastRunDuration}' seconds. State='{(Convert.ToBoolean(reader["Enabled"]) ? "Enabled" : "Disabled")}'";
                                }

                                // Job names are matched case-insensitively by lower-casing both
                                // sides, and only the first matching SpecificJobs entry is used; a
                                // null SpecificJobs list sends every job to the connection-wide
                                // rules below.
                                if (connection.Job.SpecificJobs != null
                                    && ((from s in connection.Job.SpecificJobs where s.JobName.ToLower() == sqlJobResource.Name.ToLower() select s).FirstOrDefault()) != null)
                                {
                                   // The same query runs again to fetch the entry the condition
                                   // already found, so it is not null here.
                                   SpecificJob specificJob = (from s in connection.Job.SpecificJobs where s.JobName.ToLower() == sqlJobResource.Name.ToLower() select s).FirstOrDefault();

                                    // Add the extra description to the sql job and use the application id of the specific job
                                    if (!connection.Job.Enabled)
                                    {
                                        // Adds listed jobs that the enabled check above skipped,
                                        // so a listed job is reported even when the
                                        // connection-wide job check is off; with it on, the job is
                                        // already in the list and is not added twice.
                                        source.Resources.Add(sqlJobResource);
                                    }

                                    if (!String.IsNullOrEmpty(specificJob.Description))
                                    {
                                        // The extra text is appended directly with no separator
                                        // between the job's own description and the configured
                                        // one.
                                        sqlJobResource.Description += specificJob.Description;
                                    }

                                    // From here the resource is reported under the specific
                                    // entry's application and category 6, in place of the
                                    // connection-wide values set at creation.
                                    sqlJobResource.ApplicationId =  specificJob.ApplicationId;
                                    sqlJobResource.CategoryId = 6;

                                    // Check if specific enabled state has been set. If Enabled setting is not right set it to critical
                                   

                                    if (Convert.ToBoolean(reader["Enabled"]) != specificJob.ExpectedState)
                                    {
                                        // An enabled-state mismatch outranks everything, including
                                        // a successful last run, and no age or duration check is
                                        // made.
                                        sqlJobResource.StatusCode = ResourceStatusCode.Critical;
                                        sqlJobResource.LogText = $"SQL Job is not in expected state. Current state is '{(Convert.ToBoolean(reader["Enabled"]) ? "Enabled" : "Disabled")}' but expected state is '{(specificJob.ExpectedState ? "Enabled" : "Disabled")}'";
                                    }
                                    else if (!Convert.ToBoolean(reader["Enabled"]))
                                    {
                                        // If specific job is disabled and it should be disabled then we don't have to check anything more
                                        sqlJobResource.StatusCode = ResourceStatusCode.Ok;
                                        // Disabled as expected also overrides a failed last
                                        // outcome, turning an earlier Critical back into Ok.
                                        sqlJobResource.LogText = $"SQL Job is in the expected state disabled and no other evaluation will be done";
                                    }
                                    else
                                    {
                                        // Enabled as expected: a job that has never run cannot be
                                        // aged, so it is flagged Warning when any time span is
                                        // configured; with no spans it falls through to the
                                        // duration checks.
                                        if (LastRunTime == DateTime.MinValue)
                                        {
                                            if (!String.IsNullOrEmpty(specificJob.WarningTimeSpan) || !String.IsNullOrEmpty(specificJob.ErrorTimeSpan))
                                            {
                                                sqlJobResource.StatusCode = ResourceStatusCode.Warning;
                                                sqlJobResource.LogText = $"Failed to evaluate SQL Job since it has not yet execeuted. WarningTimeSpan '{specificJob.WarningTimeSpan}' and/or ErrorTimeSpan has been configured '{specificJob.ErrorTimeSpan}'";
                                                // Skips the remaining checks for this row only; the
                                                // reader loop goes on with the next job.
                                                continue;
                                            }
                                        }

                                        // only if the enabled state is correct it should make further evaluations
                                        if (!String.IsNullOrEmpty(specificJob.ErrorTimeSpan) || !String.IsNullOrEmpty(specificJob.WarningTimeSpan))
                                        {
                                            // The error span is checked before the warning span
                                            // and ends the row on a hit, so a job old enough for
                                            // both stays Critical rather than being lowered to
                                            // Warning.
                                            if (!String.IsNullOrEmpty(specificJob.ErrorTimeSpan))
                                            {
                                                // If last run was success need to check timestamp either if last job run is allowed to be older or if warning is used
                                                TimeSpan span = TimeSpan.Parse(specificJob.ErrorTimeSpan);

                                                // Example: with ErrorTimeSpan '1.00:00:00', which
                                                // TimeSpan.Parse reads as one day, a last run 30
                                                // hours ago is older than now minus 24 hours and is
                                                // Critical.
                                                if (LastRunTime != DateTime.MinValue && LastRunTime < DateTime.Now.Subtract(span))
                                                {
                                                    sqlJobResource.StatusCode = ResourceStatusCode.Critical;
                                                    sqlJobResource.LogText = $"SQL job has NOT run in a timely fashion; Last run was at '{LastRunTime}'. Last run is not allowed to be older than '{DateTime.Now.Subtract(span).ToString()}' calculated from now with time span: '{span.Days}:{span.Hours}:{span.Minutes}:{span.Seconds}' [days:hours:minutes:seconds].";
                                                    continue;
                                                }
                                            }

                                            // Reached when no error span is set or it did not
                                            // fire; a hit here sets Warning even if the first pass
                                            // marked the last outcome Critical, while a miss
                                            // leaves the first-pass status as it was.
                                            if (!String.IsNullOrEmpty(specificJob.WarningTimeSpan))
                                            {
                                                // A span string TimeSpan.Parse cannot read throws
                                                // FormatException, which ends the loop and is
                                                // reported on the summary resource by the generic
                                                // catch.
                                                TimeSpan warningSpan = TimeSpan.Parse(specificJob.WarningTimeSpan);

                                                if (LastRunTime != DateTime.MinValue && LastRunTime < DateTime.Now.Subtract(warningSpan))
                                                {
                                                    sqlJobResource.StatusCode = ResourceStatusCode.Warning;
                                                    sqlJobResource.LogText = $"SQL job has NOT run in a timely fashion; Last run was at '{LastRunTime}'. Last run is not allowed to be older than '{DateTime.Now.Subtract(warningSpan).ToString()}' calculated from now with time span: '{warningSpan.Days}:{warningSpan.Hours}:{warningSpan.Minutes}:{warningSpan.Seconds}' [days:hours:minutes:seconds].";
                                                }
                                            }
                                        }
                                        else if (specificJob.DurationError > -1 && LastRunDuration > specificJob.DurationError)
                                        {
                                            // Duration thresholds are used only when neither time
                                            // span is configured for this job. -1 switches a
                                            // threshold off, and the error limit is tested first;
                                            // e.g. DurationError 600 and DurationWarning 300 with
                                            // a 450-second run give Warning.
                                            sqlJobResource.StatusCode = ResourceStatusCode.Critical;
                                            sqlJobResource.LogText = $"SQL job took too long time to execute. Last run duration was '{LastRunDuration}' seconds and exception threshold is '{specificJob.DurationError}' seconds";
                                        }
                                        else if (specificJob.DurationWarning > -1 && LastRunDuration > specificJob.DurationWarning)
                                        {
                                            sqlJobResource.LogText = $"SQL job took too long time to execute. Last run duration was '{LastRunDuration}' seconds and warning threshold is '{specificJob.DurationWarning}' seconds";
                                            sqlJobResource.StatusCode = ResourceStatusCode.Warning;
                                        }
                                    }
                                }
                                // Else we check the global entrys
                                else if (!String.IsNullOrEmpty(connection.Job.WarningTimeSpan))
                                {
                                    // If last run was success need to check timestamp either if last job run is allowed to be older or if warning is used
                                    TimeSpan span = TimeSpan.Parse(connection.Job.WarningTimeSpan);

                                    // Global rules apply only to jobs without a specific entry.
                                    // Warning is tested first and error second, so when both spans
                                    // are exceeded the error result overwrites the warning one;
                                    // the error span is read only inside this branch, so it has no
                                    // effect when WarningTimeSpan is empty.
                                    if (LastRunTime != DateTime.MinValue && LastRunTime < DateTime.Now.Subtract(span))
                                    {
                                        sqlJobResource.StatusCode = ResourceStatusCode.Warning;
                                        sqlJobResource.LogText = $"SQL job has NOT run in a timely fashion; Last run was at '{LastRunTime}'. Last run is not allowed to be older than '{DateTime.Now.Subtract(span).ToString()}' calculated from now with time span: '{span.Days}:{span.Hours}:{span.Minutes}:{span.Seconds}' [days:hours:minutes:seconds].";
                                    }
                                    // Example: WarningTimeSpan '12:00:00' and ErrorTimeSpan
                                    // '1.00:00:00' with a last run 30 hours ago first set Warning,
                                    // then Critical.
                                    if (!string.IsNullOrEmpty(connection.Job.ErrorTimeSpan))
                                    {

                                        span = TimeSpan.Parse(connection.Job.ErrorTimeSpan);

                                        if (LastRunTime != DateTime.MinValue && LastRunTime < DateTime.Now.Subtract(span))
                                        {
                                            sqlJobResource.StatusCode = ResourceStatusCode.Critical;
                                            sqlJobResource.LogText = $"SQL job has NOT run in a timely fashion; Last run was at '{LastRunTime}'. Last run is not allowed to be older than '{DateTime.Now.Subtract(span).ToString()}' calculated from now with time span: '{span.Days}:{span.Hours}:{span.Minutes}:{span.Seconds}' [days:hours:minutes:seconds].";
                                        }
                                    }
                                }
                                else if (connection.Job.DurationError > -1 && LastRunDuration > connection.Job.DurationError)
                                {
                                    // Duration limits for jobs without a specific entry are used
                                    // only when no global WarningTimeSpan is set; e.g.
                                    // DurationError 3600 flags a 4000-second last run Critical.
                                    sqlJobResource.StatusCode = ResourceStatusCode.Critical;
                                    sqlJobResource.LogText = $"SQL job took too long time to execute. Last run duration was '{LastRunDuration}' seconds and exception threshold is '{connection.Job.DurationError}' seconds";
                                }
                                else if (connection.Job.DurationWarning > -1 && LastRunDuration > connection.Job.DurationWarning)
                                {
                                    sqlJobResource.LogText = $"SQL job took too long time to execute. Last run duration was '{LastRunDuration}' seconds and warning threshold is '{connection.Job.DurationWarning}' seconds";
                                    sqlJobResource.StatusCode = ResourceStatusCode.Warning;

                                }
                            }

                            reader.Close();
                        }
                    }
                }
            }
            catch (SqlException se)
            {
                // SqlException.State is the state of the first error; state 1 maps to Critical and
                // any other to Warning, before the error numbers below may move it to Unknown.
                resource.StatusCode = se.State == 1 ? ResourceStatusCode.Critical : ResourceStatusCode.Warning;
                foreach (SqlError er in se.Errors)
                {
                    // Handle SQL Exceptions specifically
                    switch (er.Number)
                    {
                        case 4060: // No security rights on dB or failed opening
                        case 18456: // Wrong login/password
                        case -1: // Wrong instance
                            {
                                resource.StatusCode = ResourceStatusCode.Unknown;
                                // This break only leaves the switch; the foreach still visits the
                                // remaining errors, and once Unknown is set no later error resets
                                // it.
                                break; // No jobs will be evaluated using this connection
                            }
                        default:
                            break;
                    }
                }

                // The same guidance goes to the log, with the exception attached, and to the
                // resource text, with the exception message.
                LogError($"Failed to evaluate SQL Jobs checks for connection '{connection.Name}'. Please check SQL statement and ensure that the user has at least logon and 'SQLAgentReaderRole' rights assigned on MSDB database and 'DataReader' role on Master database.", se);
                resource.LogText = $"Failed to evaluate SQL Jobs checks for connection '{connection.Name}'. Exception: '{se.Message}'. Please check SQL statement and ensure that the user has at least logon and 'SQLAgentReaderRole' rights assigned on MSDB database and 'DataReader' role on Master database.";


                // LogText is replaced by the resource's own string form right after being set, so
                // what reaches the source is whatever Resource.ToString() produces.
                resource.LogText = resource.ToString();
                // Job rows added before the failure stay in the source next to this summary
                // resource.
                source.Resources.Add(resource);
            }
            catch (Exception e)
            {
                // Catches non-SQL failures such as parse errors, a missing column or the rethrown
                // statement lookup; the summary becomes Critical however far the loop got.
                LogError("Failed to evaluate SQL Jobs", e);
                resource.LogText = e.Message;
                resource.LogText = resource.ToString();
                resource.StatusCode = ResourceStatusCode.Critical;
                source.Resources.Add(resource);
            }
        }

        /// <summary>
        /// Method to check if database size is in a healthy range.
        /// </summary>
        /// <param name="source">The <see cref="IM.Libraries.Contracts.DataContracts.Source"/></param>
        /// <param name="connection">The <see cref="IM.MonitorAgent.SQL.Models.Connection"/></param>
        /// <returns>None</returns>
        public void SizeChecks(Source source, Connection connection)
        {
            // The guard reads connection.SizeCheck outside the try and runs before any resource is
            // created, so a disabled check adds nothing to the source.
            if (!connection.SizeCheck.Enabled)
            {
                return;
            }
            // Groups master_files per database and file type, so each database other than tempdb
            // yields one row per type_desc, such as ROWS and LOG. size counts 8 KB pages, so
            // (pages*8)/1024 is MB with integer division: 12800 pages give 102400 KB, i.e. 100 MB,
            // and 100 pages give 0 MB.
            string sql =
@"SELECT 
	DB_NAME(mf.database_id) AS DatabaseName
	, (sum(mf.size)*8)/1024 AS SizeMB
	,mf.type_desc
	,db.[recovery_model_desc], db.[collation_name], db.[state_desc],db.[user_access_desc]
FROM [sys].[master_files] mf JOIN sys.databases db ON mf.database_id = db.database_id
WHERE  DB_NAME(mf.database_id) <> 'TEMPDB' 
group by mf.database_id, mf.type_Desc, [recovery_model_desc],[collation_name], db.[state_desc], [user_access_desc] 
ORDER BY DatabaseName, SizeMB DESC";

            // This is the connection-level summary resource. When the check fails before any row
            // is read, the catch blocks add it to the source. After rows are read, the catch blocks
            // update the last row's resource instead, which is already in the source.
            Resource resource = new Resource { CategoryId = 3, ApplicationId = connection.SizeCheck.ApplicationId, Name = "SQL Size checks", StatusCode = ResourceStatusCode.Unknown };

            try
            {
                using (var sqlConn = new SqlConnection(connection.ConnectionString))
                {
                    using (var sqlCommand = sqlConn.CreateCommand())
                    {
                        sqlCommand.CommandText = sql;
                        sqlCommand.CommandType = CommandType.Text;
                        sqlCommand.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;

                        sqlConn.Open();
                        using (SqlDataReader reader = sqlCommand.ExecuteReader())
                        {
                            // Call Read before accessing data.
                            while (reader.Read())
                            {
                                // Every row starts as Ok and is added at once; the Description
                                // carries state, recovery model, collation and access mode and is
                                // replaced when a specific check matches.
                                resource = new Resource { CategoryId = 3, ApplicationId = connection.SizeCheck.ApplicationId, StatusCode = ResourceStatusCode.Ok, Description = $"State: '{reader["state_desc"]}', Recovery Model: '{reader["recovery_model_desc"]}', Collation: '{reader["collation_name"]}', User Access Mode: '{reader["user_access_desc"]}'" };
                                source.Resources.Add(resource);

                                resource.Name = $"{reader["DataBaseName"]}";
                                int SizeMB = int.Parse($"{reader["SizeMB"]}");

                                // This default text stays only when no threshold below fires.
                                resource.LogText = $"Size: {SizeMB} MB";

                                // Find out if there is a specific check for this database
                                SpecificSizeCheck specificSizeCheck = (from t in connection.SizeCheck.SpecificSizeChecks where t.DatabaseName.ToLower() == resource.Name.ToLower() select t).FirstOrDefault();

                                // The specific lookup above uses the bare database name, before
                                // the ' - log' suffix is added, so the data and log rows of one
                                // database match the same SpecificSizeChecks entry; e.g. the LOG
                                // row of Sales becomes 'Sales - log' but still matches an entry
                                // for 'sales'.
                                string dbType = $"{reader["type_desc"]}".ToLower();
                                // Only type_desc 'log' (compared lower-case) is treated as a
                                // transaction log; every other file type is graded against the
                                // data thresholds.
                                if (dbType == "log")
                                {
                                    resource.Name = resource.Name + " - log";
                                }

                                // If no there is no specific check then check if it is and overall check set
                                if (specificSizeCheck == null)
                                {
                                    // An ErrorSizeMB of 0 is treated as missing configuration. The
                                    // exception goes to the generic catch, which marks this row's
                                    // resource Critical and stops the loop, so later databases are
                                    // not reported.
                                    if (connection.SizeCheck.ErrorSizeMB == 0)
                                    {
                                        throw new Exception("ErrorSizeMB must be set to a value larger than 0.");
                                    }

                                    // The branches are exclusive and the data error limit comes
                                    // first, so a data file over both limits is Critical. Data
                                    // warnings and both log limits apply only when the limit is
                                    // above 0; e.g. ErrorSizeMB 50000 and WarningSizeMB 40000 with
                                    // 45000 MB give Warning.
                                    if (dbType != "log" && SizeMB > connection.SizeCheck.ErrorSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Critical;
                                        resource.LogText = $"Size error; Database is '{SizeMB}' MB and is larger than exception threshold '{connection.SizeCheck.ErrorSizeMB}' MB";
                                    }
                                    else if (dbType != "log" && connection.SizeCheck.WarningSizeMB > 0 && SizeMB > connection.SizeCheck.WarningSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = $"Size warning; Database is '{SizeMB}' MB and is larger than warning threshold '{connection.SizeCheck.WarningSizeMB}' MB";
                                    }
                                    else if (dbType == "log" && connection.SizeCheck.TransactionLogErrorSizeMB > 0 && SizeMB > connection.SizeCheck.TransactionLogErrorSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Critical;
                                        resource.LogText = $"Transaction log size error ; Total log size is '{SizeMB}' MB and is larger than exception threshold '{connection.SizeCheck.TransactionLogErrorSizeMB}' MB";
                                    }
                                    else if (dbType == "log" && connection.SizeCheck.TransactionLogWarningSizeMB > 0 && SizeMB > connection.SizeCheck.TransactionLogWarningSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = $"Transaction log size warning; Total log size is '{SizeMB}' MB and is larger than warning threshold '{connection.SizeCheck.TransactionLogWarningSizeMB}' MB";
                                    }
                                }
                                else
                                {
                                    // If a specific check is set use them and move on to next row

                                    // Change applicationID to the Sizecheck applicationID
                                    resource.ApplicationId = specificSizeCheck.ApplicationId;
                                    // Matched databases move to category 7 and the specific
                                    // entry's application; its Description replaces the state
                                    // summary built above.
                                    resource.CategoryId = 7;
                                    resource.Description = specificSizeCheck.Description;

                                    // A zero ErrorSizeMB is not rejected on this path, so with 0
                                    // every data row larger than 0 MB is Critical; the log limits
                                    // still need to be above 0 to apply.
                                    if (dbType != "log" && SizeMB > specificSizeCheck.ErrorSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Critical;
                                        resource.LogText = $"Size error; Database is '{SizeMB}' MB and is larger than exception threshold '{specificSizeCheck.ErrorSizeMB}' MB";
                                    }
                                    else if (dbType != "log" && specificSizeCheck.WarningSizeMB > 0 && SizeMB > specificSizeCheck.WarningSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = $"Size warning; Database is '{SizeMB}' MB and is larger than warning threshold '{specificSizeCheck.WarningSizeMB}' MB";
                                    }
                                    else if (dbType == "log" && specificSizeCheck.TransactionLogErrorSizeMB > 0 && SizeMB > specificSizeCheck.TransactionLogErrorSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Critical;
                                        resource.LogText = $"Transaction log size error ; Total log size is '{SizeMB}' MB and is larger than exception threshold '{specificSizeCheck.TransactionLogErrorSizeMB}' MB";
                                    }
                                    else if (dbType == "log" && specificSizeCheck.TransactionLogWarningSizeMB > 0 && SizeMB > specificSizeCheck.TransactionLogWarningSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = $"Transaction log size warning; Total log size is '{SizeMB}' MB and is larger than warning threshold '{specificSizeCheck.TransactionLogWarningSizeMB}' MB";
                                    }
                                }
                            }
                            reader.Close();
                        }
                    }
                }
            }
            catch (SqlException se)
            {
                LogError($"Failed to evaluate SQL Size checks for connection '{connection.Name}'", se);
                // Same mapping as the job check, except that error number -1 is not in the list,
                // so it keeps the state-based Critical or Warning.
                resource.StatusCode = se.State == 1 ? ResourceStatusCode.Critical : ResourceStatusCode.Warning;
                foreach (SqlError er in se.Errors)
                {
                    // Handle SQL Exceptions specifically
                    switch (er.Number)
                    {
                        case 4060: // No security rights on dB or failed opening
                        case 18456: // Wrong login/password
                            {
                                resource.StatusCode = ResourceStatusCode.Unknown;
                                break;
                            }
                        default:
                            break;
                    }
                }

                resource.LogText = $"Failed to evaluate SQL Size checks for connection '{connection.Name}'. Exception: '{se.Message}'";
                resource.LogText = resource.ToString();
                if (!source.Resources.Contains(resource))
                {
                    source.Resources.Add(resource);
                }
            }
            catch (Exception e)
            {
                // Also reached from the ErrorSizeMB guard and from parse failures inside the loop.
                LogError($"Failed to evaluate SQL Size checks for connection '{connection.Name}'", e);
                resource.StatusCode = ResourceStatusCode.Critical;
                resource.LogText = $"Failed to evaluate SQL Size checks for connection '{connection.Name}'. Exception: '{e.Message}'";
                resource.LogText = resource.ToString();
                if (!source.Resources.Contains(resource))
                {
                    source.Resources.Add(resource);
                }
            }
        }

        /// <summary>
        /// Method to check if database has been backed up in a timely fashion.
        /// </summary>
        /// <param name="source">The <see cref="IM.Libraries.Contracts.DataContracts.Source"/></param>
        /// <param name="connection">The <see cref="IM.MonitorAgent.SQL.Models.Connection"/></param>
        /// <returns>None</returns>
        public void Backups(Source source, Connection connection)
        {
            // The guard is outside the try, so a disabled backup check adds nothing to the source.
            if (!connection.Backup.Enabled)
            {
                return;
            }

            // Summary resource for connection-level failures, created without ApplicationId or
            // CategoryId; only the catch blocks add it to the source.
            Resource backupResource = new Resource { Name = "SQL Backups", StatusCode = ResourceStatusCode.Unknown };
            try
            {
                // One row per database whose name does not contain tempdb, with the newest finish
                // date of a full backup (type 'D'). Databases with no full backup get NULL, and
                // ascending order lists them first, followed by the oldest backups.
                string sql = @"SELECT  
   DB.Name,
   MAX(BS.backup_finish_date) AS last_db_backup_date 
FROM   sys.databases DB 
	LEFT JOIN msdb.dbo.backupset BS ON BS.database_name = DB.name AND BS.Type='D' 
	LEFT JOIN msdb.dbo.backupmediafamily BMF ON BMF.media_set_id = BS.media_set_id
WHERE DB.name not like '%tempdb%'
GROUP BY 
   DB.name
ORDER BY  
 last_db_backup_date ASC,
   DB.name";

                using (var sqlConn = new SqlConnection(connection.ConnectionString))
                {
                    using (var sqlCommand = sqlConn.CreateCommand())
                    {
                        sqlCommand.CommandText = sql;
                        sqlCommand.CommandType = CommandType.Text;
                        sqlCommand.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;

                        sqlConn.Open();
                        using (SqlDataReader reader = sqlCommand.ExecuteReader())
                        {
                            // Call Read before accessing data.
                            while (reader.Read())
                            {
                                // Every database row is reported regardless of thresholds; it
                                // starts as Unknown and is added before grading.
                                Resource resource = new Resource { CategoryId = 1, ApplicationId = connection.Backup.ApplicationId, StatusCode = ResourceStatusCode.Unknown };
                                source.Resources.Add(resource);

                                resource.Name = $"{reader["Name"]}";
                          
                                DateTime backupDate = DateTime.MinValue;

                                // A NULL date marks a database never backed up. It becomes
                                // Warning, and because backupDate stays MinValue every age check
                                // below skips it, so it stays Warning whatever the thresholds.
                                if (reader["last_db_backup_date"] == DBNull.Value)
                                {
                                    resource.LogText = $"Configuration warning; No backup was ever taken.";
                                    resource.StatusCode = ResourceStatusCode.Warning;
                                }
                                else
                                {
                                    // The value is formatted with the current culture and parsed
                                    // back with the same culture.
                                    backupDate = DateTime.Parse($"{reader["last_db_backup_date"]}");
                                    resource.LogText = $"Last full backup taken was '{backupDate}'.";
                                    resource.StatusCode = ResourceStatusCode.Ok;
                                }

                                //Find out if there is a specific check for this database on the instanceBackup section of the document
                                SpecificBackup specificBackup = (from t in connection.Backup.SpecificBackups where t.DatabaseName.ToLower() == resource.Name.ToLower() select t).FirstOrDefault();

                                // If no there is no specific check then check if it is and overall check set
                                if (specificBackup == null)
                                {
                                    // Without a specific entry an ErrorTimeSpan is required. The
                                    // exception ends the loop and reports the failure on the
                                    // summary resource, leaving earlier rows in place and this row
                                    // with the status set above.
                                    if (string.IsNullOrEmpty(connection.Backup.ErrorTimeSpan))
                                    {
                                        throw new Exception("ErrorTimeSpan must be set.");
                                    }

                                    // WarningTimeSpan is parsed unconditionally, so an empty or
                                    // malformed value throws and is handled the same way.
                                    TimeSpan warning = TimeSpan.Parse(connection.Backup.WarningTimeSpan);
                                    TimeSpan exception = TimeSpan.Parse(connection.Backup.ErrorTimeSpan);

                                    // Error before warning, with continue on a hit, so a backup
                                    // older than both spans stays Critical. Example: warning
                                    // '1.00:00:00' and error '2.00:00:00' with a backup 30 hours
                                    // old give Warning; 50 hours old gives Critical.
                                    if (backupDate != DateTime.MinValue && backupDate < DateTime.Now.Subtract(exception))
                                    {
                                        resource.StatusCode = ResourceStatusCode.Critical;
                                        // The message shows the span as days, hours and minutes
                                        // only; seconds in the configured span are left out.
                                        resource.LogText = $"Outdated backup error; Last full database backup was taken at '{backupDate}'. Last backup is not allowed to be older than '{DateTime.Now.Subtract(exception).ToString()}' calculated from now with time span: '{exception.Days}:{exception.Hours}:{exception.Minutes}' [days:hours:minutes]";
                                        continue;
                                    }

                                    if (backupDate != DateTime.MinValue && backupDate < DateTime.Now.Subtract(warning))
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = $"Outdated backup warning; Last full database backup was taken at '{backupDate}'. Last backup is not allowed to be older than '{DateTime.Now.Subtract(warning).ToString()}' calculated from now with time span: '{warning.Days}:{warning.Hours}:{warning.Minutes}' [days:hours:minutes]";
                                    }
                                }
                                else
                                {
                                    // If a specific check is set use them and move on to next row

                                    // Change applicationID to the specific backup applicationID
                                    resource.ApplicationId = specificBackup.ApplicationId;
                                    // Specific backups are reported under category 5 and the
                                    // entry's own application id and description.
                                    resource.CategoryId = 5;
                                    resource.Description = specificBackup.Description;

                                    // Parse timespans and evaluate the execution time of the backup.
                                    TimeSpan warningThreshold = TimeSpan.Parse(specificBackup.WarningTimeSpan);
                                    // Both specific spans are parsed even when the date is NULL,
                                    // so an unreadable span ends the loop through the generic
                                    // catch.
                                    TimeSpan errorThreshold = TimeSpan.Parse(specificBackup.ErrorTimeSpan);

                                    // Same order as the global path: Critical with continue, else
                                    // Warning, else the Ok set from the date above.
                                    if (backupDate != DateTime.MinValue && backupDate < DateTime.Now.Subtract(errorThreshold))
                                    {
                                        resource.StatusCode = ResourceStatusCode.Critical;
                                        resource.LogText = $"Last backup taken was '{backupDate}' and is older then Error time threshold (days='{errorThreshold.Days}', hours='{errorThreshold.Hours}', minutes={errorThreshold.Minutes} seconds='{errorThreshold.Seconds}')";
                                        continue;
                                    }

                                    if (backupDate != DateTime.MinValue && backupDate < DateTime.Now.Subtract(warningThreshold))
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = $"Last backup taken was '{backupDate}' and is older then Warning time threshold (days='{warningThreshold.Days}', hours='{warningThreshold.Hours}', minutes={warningThreshold.Minutes} seconds='{warningThreshold.Seconds}')";
                                    }
                                }
                            }
                            reader.Close();
                        }
                    }
                }
            }
            catch (SqlException se)
            {
                LogError($"Failed to evaluate backup checks for connection '{connection.Name}'", se);
                // Status comes from the exception state and error numbers as in the other checks.
                // Only the summary resource changes; rows already added keep their own status.
                backupResource.StatusCode = se.State == 1 ? ResourceStatusCode.Critical : ResourceStatusCode.Warning;
                foreach (SqlError er in se.Errors)
                {
                    // Handle SQL Exceptions specifically
                    switch (er.Number)
                    {
                        case 4060: // No security rights on dB or failed opening
                        case 18456: // Wrong login/password
                            {
                                backupResource.StatusCode = ResourceStatusCode.Unknown;
                                break; // No backups will be evaluated using this connection
                            }
                        default:
                            break;
                    }
                }

                backupResource.LogText = $"Failed to evaluate backup checks for connection '{connection.Name}'. Exception: '{se.Message}'.";
                backupResource.LogText = backupResource.ToString();
                // Added in both catch paths, so a failing run shows the per-database rows read so
                // far plus this summary.
                source.Resources.Add(backupResource);

            }
            catch (Exception e)
            {
                LogError($"Failed to evaluate backup checks for connection '{connection.Name}'", e);
                backupResource.StatusCode = ResourceStatusCode.Critical;

                backupResource.LogText = $"Failed to evaluate backup checks for connection '{connection.Name}'. Exception: '{e.Message}'.";
                backupResource.LogText = backupResource.ToString();
                source.Resources.Add(backupResource);
            }
        }
        
        /// <summary>
        /// Method to check execute SQL statements against target dbs.
        /// </summary>
        /// <param name="source">The <see cref="IM.Libraries.Contracts.DataContracts.Source"/></param>
        /// <param name="connection">The <see cref="IM.MonitorAgent.SQL.Models.Connection"/></param>
        /// <returns>None</returns>
        public void SQLStatements(Source source, Connection connection)
        {
            // Each configured statement is run and graded on its own. A failure in one is caught
            // within its iteration and the loop moves on to the next; an empty list adds nothing.
            foreach ( SqlStatement stm in connection.SqlStatements )
            {
                // Added before execution with Unknown status, so every statement appears in the
                // source even when it fails.
                Resource resource = new Resource { CategoryId = 4, ApplicationId = stm.ApplicationId, Name = stm.DisplayName, Description = stm.Description, StatusCode = ResourceStatusCode.Unknown };
                source.Resources.Add(resource); 
                try
                {
                    // A new connection is opened for each statement.
                    using (var sqlConn = new SqlConnection(connection.ConnectionString))
                    {
                        using (var sqlCommand = sqlConn.CreateCommand())
                        {
                            sqlCommand.CommandText = stm.ExecuteCommand;
                            // The command type comes from configuration, so ExecuteCommand may be
                            // a stored procedure name or a text batch.
                            sqlCommand.CommandType = stm.CommandType;
                            // The return-value parameter carries the grade: 0 is Ok, a positive
                            // value Warning and a negative value Critical.
                            SqlParameter returnValue = sqlCommand.Parameters.Add("@RETURN_VALUE", SqlDbType.Int);
                            returnValue.Direction = ParameterDirection.ReturnValue;

                            sqlConn.Open();
                            // ExecuteScalar returns only the first column of the first row, or
                            // null when there are no rows; that value is used only as the Ok
                            // message.
                            object ExecutionResult = sqlCommand.ExecuteScalar();
                            // The cast needs Value to be a boxed int; anything else, such as
                            // DBNull or null, throws, and the generic catch marks the statement
                            // Critical.
                            int rowsAffected = (int)returnValue.Value;
                            // Example: a procedure that selects a status text and ends with RETURN
                            // 0 gives Ok with that text. RETURN 3 gives Warning and RETURN -1
                            // gives Critical, both without setting LogText.
                            if (rowsAffected == 0)
                            {
                                if (ExecutionResult != null)
                                {
                                    resource.LogText = $"{ExecutionResult}";
                                }
                                resource.StatusCode = ResourceStatusCode.Ok;
                            }
                            else if (rowsAffected > 0)
                            {
                                resource.StatusCode = ResourceStatusCode.Warning;
                            }else
                            {
                                resource.StatusCode = ResourceStatusCode.Critical;
                            }
                        }
                    }
                }
                catch (SqlException se)
                {
                    // Same state-based starting status as the other checks, then each SqlError's
                    // message is appended on its own line.
                    resource.StatusCode = se.State == 1 ? ResourceStatusCode.Critical : ResourceStatusCode.Warning;
                    foreach (SqlError er in se.Errors)
                    {
                        // Append exception logging
                        if (resource.LogText != null && resource.LogText.Length > 0)
                        {
                            // A newline goes between messages only once text is present, so a
                            // single error yields just its message.
                            resource.LogText += System.Environment.NewLine.ToString();
                        }
                        resource.LogText += er.Message;

                        switch (er.Number)
                        {
                            case 4060: // No security rights on dB or failed opening
                            case 18456: // Wrong login/password
                            case -1: // Wrong instance
                                {
                                    resource.StatusCode = ResourceStatusCode.Unknown;
                                    // Leaves the switch only; later errors are still appended, and
                                    // Unknown is never reset once set.
                                    break;
                                }
                            default:
                                break;
                        }
                    }
                    // Either way the appended error text is replaced: an Unknown status gets the
                    // resource's string form, any other gets the exception message.
                    if (resource.StatusCode == ResourceStatusCode.Unknown)
                    {
                        resource.LogText = resource.ToString();
                    } else
                    {
                        resource.LogText = se.Message;
                    }
                }
                catch (Exception e)
                {
                    // Non-SQL failures, such as the return-value cast, are logged and marked
                    // Critical; LogText then becomes the resource's string form.
                    LogError($"Failed to evaluate SQL Resource '{stm.DisplayName}' with description '{stm.Description}'. Connection '{connection.Name}'", e);
                    resource.StatusCode = ResourceStatusCode.Critical;
                    resource.LogText = $"Failed to evaluate SQL Resource '{stm.DisplayName}' with description '{stm.Description}'. Exception: '{e.Message}'.";
                    resource.LogText = resource.ToString();
                }
            }
            
        }
    }
}
