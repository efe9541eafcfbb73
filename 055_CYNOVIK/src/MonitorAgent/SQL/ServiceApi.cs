/*
 * Builds a health report for SQL Server instances and serves and saves the agent's own
 * configuration. Source reads the XML settings text and then walks its Connection elements in
 * document order. For each one it runs the custom SQL statement, job, backup and size checks, and
 * each check appends Resource entries with a status code and log text to the one shared Source
 * object. Each check catches the errors from its own SQL work; anything that escapes reaches
 * Source's catch, which appends a single error resource. Configuration returns the settings JSON
 * and schema, cached under a per-instance key. SaveConfiguration validates posted XML against an
 * XSD, writes the settings file and app config, and then drops that cache entry so the next read
 * rebuilds it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Data;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.MonitoringAgent.SQL.Models;
using CYNOVIK.Libraries.Utils.Validation;
using CYNOVIK.Libraries.Contracts.DataContracts.Json;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Contracts.Helpers;
using System.Configuration;
using System.Reflection;
using Newtonsoft.Json;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Api;
using CYNOVIK.MonitoringAgent.SQL.Extensions;
using CYNOVIK.Libraries.Contracts.DataContracts.Json.Monitor.SQL;
using System.Diagnostics;

namespace CYNOVIK.MonitorAgent.SQL
{
    /// <summary>
    /// Source, Configuration and SaveConfiguration are the public entry points, and each checks
    /// IsAuthenticated before doing any work. The check methods take the Source being built and one
    /// Connection element, and they add their results to that Source rather than returning them.
    /// </summary>
    public class ServiceApi: ServiceApiBase, IMonitorAgentService
    {
        /// <summary>
        /// Looked up only in the directory of the executing assembly, not in the working directory.
        /// When the file is absent, the schema handed to clients is an empty string.
        /// </summary>
        private const string _schemaFile = "schema.json";
        /// <summary>
        /// Holds a fresh GUID per instance, so a configuration cached by one instance is never
        /// found under another instance's key. SaveConfiguration removes this key after writing, so
        /// the next GetCollectionConfiguration builds the entry again from the files.
        /// </summary>
        private string _configurationCacheKey;
        private string _sourceCacheKey;
        /// <summary>
        /// This is the same object passed to the base constructor by ref. SaveToAppConfig
        /// overwrites its Environment, so later Source and Configuration calls on this instance
        /// report the new environment without a restart.
        /// </summary>
        private IServiceSettings _settings;

        public ServiceApi(string version, ref CYNOVIK.Libraries.Model.Api.v2.ApiConnection apiConnection, string currentUser, ref IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings)
        {
            _settings = settings;
            _configurationCacheKey = Guid.NewGuid().ToString();
            _sourceCacheKey = Guid.NewGuid().ToString();
        }

        private string _schemaJson
        {
            get
            {
                return ReadSchema();
            }
        }

        /// <summary>
        /// Resolves the assembly's CodeBase URI to a local file path, takes its directory, and
        /// reads schema.json from there as text. A missing file gives "" instead of an exception,
        /// so Configuration still succeeds with an empty Schema.
        /// </summary>
        private string ReadSchema()
        {
            var tmp = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            var phyPath = Path.GetDirectoryName(tmp);
            var schemaFilePath = Path.Combine(tmp, _schemaFile);

            if (File.Exists(schemaFilePath))
            {
                return File.ReadAllText(schemaFilePath);
            }

            return "";
        }

        /// <summary>
        /// Builds the report in a fixed order: identity fields first, then applications and
        /// categories from the XML, then all checks for every connection. Any exception that
        /// escapes the checks is turned into an Unknown resource, and the result is still returned
        /// through Source_Ok_WithEtag, so callers get a report rather than an error response.
        /// </summary>
        public CYNOVIK.Libraries.Contracts.DataContracts.Source Source()
        {
            // Returns before any configuration is read or any SQL connection is opened.
            if (!IsAuthenticated())
            {
                return Source_Unauthorized();
            }

            var source = new CYNOVIK.Libraries.Contracts.DataContracts.Source(); 
            
            try
            {
                // The environment comes from the settings object, which SaveToAppConfig may have
                // changed since this instance was created. The server name is the local machine
                // name, not the SQL instance name.
                source.Environment = _settings.Environment;
                source.Version = _version;
                source.Server = Environment.MachineName;

                // The settings text is turned back into a stream so that an XmlTextReader can load
                // it. Malformed XML throws here and ends up in the catch below, with an empty
                // resource list apart from the error entry.
                var configString = ReadFromSettingsFile();
                var xmlDoc = XDocument.Load(new XmlTextReader(GenerateStreamFromString(configString)));

                // This Select is lazy, so it runs only at ToList below. An Application element
                // without an ApplicationId, Name or Description child makes .Value throw
                // NullReferenceException, and a non-numeric id makes Int32.Parse throw
                // FormatException; both reach the catch at the end of this method.
                var applications = xmlDoc.Descendants("SQL").Descendants("Applications").Descendants("Application").Select(
                    item => new CYNOVIK.Libraries.Contracts.DataContracts.Application()
                    {
                        ApplicationId = Int32.Parse(item.Element("ApplicationId").Value),
                        Name = item.Element("Name").Value,
                        Description = item.Element("Description").Value,
                    });

                if(applications != null)
                {
                    source.Applications = applications.ToList();
                }
                else
                {       
                    source.Applications.Add(
                        new CYNOVIK.Libraries.Contracts.DataContracts.Application()
                        {
                            Name = "SQL",
                            ApplicationId = 1,
                            Description = "Provides monitor capabilities to IM for SQL Server instance(s) (Jobs, Backups, Size and custom SP/AD Hoc SQL)"
                        });
                }

                // Follows the same lazy pattern as applications, and the ToList on the next line
                // forces it. The same missing-child and non-numeric rules apply to CategoryId,
                // Name and Description.
                var categories = xmlDoc.Descendants("SQL").Descendants("Categories").Descendants("Category").Select(
                    item => new CYNOVIK.Libraries.Contracts.DataContracts.Category()
                    {
                        CategoryId = Int32.Parse(item.Element("CategoryId").Value),
                        Name = item.Element("Name").Value,
                        Description = item.Element("Description").Value
                    });

                source.Categories = categories.ToList();
                
                // Get SQL Connections and loop them
                var connections = xmlDoc.Descendants("SQL").Descendants("Connections").Descendants("Connection").ToList();
                // Each connection runs its checks in the order statements, jobs, backups, sizes,
                // so the resource list is grouped that way per connection. An exception that
                // escapes one check skips the rest of that connection and every later connection.
                foreach(var connection in connections)
                {
                    // Call methods to get specific monitored resources
                    SQLStatements(source, connection);
                    Jobs(source, connection);
                    Backups(source, connection);
                    SizeChecks(source, connection);
                }

                return Source_Ok_WithEtag(source);
            }
            catch(System.Exception ex)
            {
                // Resources added before the failure stay in the list, so a report can be partial
                // and end in this Unknown entry. LogText joins the exception message with
                // source.ToString() on a CRLF line break, and Description carries the full
                // exception text including the stack trace.
                source.Resources.Add(new CYNOVIK.Libraries.Contracts.DataContracts.Resource()
                    {
                        Name = "Error occured querying IM SQL Agent",
                        LogText = ex.Message + "\r\n" + source.ToString(),
                        Description = ex.ToString(),
                        StatusCode = ResourceStatusCode.Unknown
                    });
                
                return Source_Ok_WithEtag(source);
            }
        }

        /// <summary>
        /// Reads the named entry from the application's connectionStrings section. When no entry
        /// has that name, it throws with the name in the message instead of returning null. Each
        /// check calls this inside its own try, so an unknown name shows up as a failed check
        /// rather than a null connection string.
        /// </summary>
        private static String GetConnectionStringByName(string name)
        {
            // Assume failure.
            string returnValue = null;

            // Look for the name in the connectionStrings section.
            ConnectionStringSettings settings =
                ConfigurationManager.ConnectionStrings[name];

            // If found, return the connection string.
            if (settings != null)
            {
                returnValue = settings.ConnectionString;
            }
            else
            {
                throw new System.Exception(string.Format("Named connection string '{0}' does not exist within current configuration. Make sure to add it to configuration before relating to it.", name));
            }

            return returnValue;
        }

        /// <summary>
        /// Adds one resource per SQLStatement element under this connection and runs each statement
        /// on its own short-lived connection. The outcome, judged by the return code, sets the
        /// status. A failing statement affects only its own resource. An element missing a required
        /// child throws during enumeration, outside the try, and so escapes to Source.
        /// </summary>
        private void SQLStatements(CYNOVIK.Libraries.Contracts.DataContracts.Source source, XElement connection)
        {
            // ConnectionStringName is read from the enclosing Connection element, so every
            // statement under it uses the same database connection. CategoryId and ApplicationId
            // must be numeric, or Int32.Parse throws when the foreach enumerates the sequence.
            var sqlStatementCheckLists = connection.Descendants("SQLStatements").Descendants("SQLStatement").Select(item =>
                new 
                {
                    ExecuteCommand = item.Element("ExecuteCommand").Value,
                    CommandType = item.Element("CommandType").Value,
                    DisplayName = item.Element("DisplayName").Value,
                    Description = item.Element("Description").Value,
                    CategoryId = Int32.Parse(item.Element("CategoryId").Value),
                    ApplicationId = Int32.Parse(item.Element("ApplicationId").Value),
                    ConnectionStringName = connection.Element("ConnectionStringName").Value
                });

            foreach (var sqlStatementCheck in sqlStatementCheckLists)
            {                
                // Starts as Unknown with the configured display name and description. Execution
                // and the catch blocks below then update only StatusCode and LogText.
                var resource = new CYNOVIK.Libraries.Contracts.DataContracts.Resource()
                {
                    CategoryId = sqlStatementCheck.CategoryId,
                    ApplicationId = sqlStatementCheck.ApplicationId,
                    Name = sqlStatementCheck.DisplayName,
                    Description = sqlStatementCheck.Description,
                    StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Unknown
                };

                // Added before execution, so the statement appears in the report even when
                // connecting or executing fails. The catch blocks change this same object in
                // place.
                source.Resources.Add(resource);

                try
                {
                    using (SqlConnection sqlConnection = new SqlConnection(GetConnectionStringByName(sqlStatementCheck.ConnectionStringName)))
                    {
                        using (SqlCommand sqlCommand = sqlConnection.CreateCommand())
                        {
                            sqlCommand.CommandText = sqlStatementCheck.ExecuteCommand;
                            // Enum.Parse with no ignoreCase flag is case-sensitive, so the config
                            // value must match a CommandType member name exactly, such as
                            // StoredProcedure or Text. Any other value throws ArgumentException,
                            // which the general catch turns into a Warning.
                            sqlCommand.CommandType = (CommandType)Enum.Parse(typeof(CommandType), sqlStatementCheck.CommandType);

                            SqlParameter returnValue;
                            // A ReturnValue parameter receives a stored procedure's RETURN code
                            // once the command has run. That code, not the result set, decides the
                            // status below.
                            returnValue = sqlCommand.Parameters.Add("@RETURN_VALUE", SqlDbType.Int);
                            returnValue.Direction = ParameterDirection.ReturnValue;

                            sqlConnection.Open();
                            
                            // ExecuteScalar gives the first column of the first row, or null when
                            // no rows come back. That value only becomes LogText on success.
                            object scalarResult = sqlCommand.ExecuteScalar();

                            int result = (int)returnValue.Value;

                            // A return code of 0 is Ok, and any other value, positive or negative,
                            // is Warning. For example, RETURN 0 after SELECT 'fine' gives Ok with
                            // LogText "fine". RETURN 3 gives Warning and leaves LogText null.
                            if (result == 0)
                            {
                                if (scalarResult != null)
                                {
                                    resource.LogText = string.Format("{0}", scalarResult);
                                }

                                resource.StatusCode = ResourceStatusCode.Ok;
                            }
                            else if(result > 0) 
                            {
                                resource.StatusCode = ResourceStatusCode.Warning;
                            }
                            else
                            {
                                resource.StatusCode = ResourceStatusCode.Warning;
                            }
                        }
                    }
                }
                catch (SqlException sqlex)
                {
                    // Warning is the default for any SqlException. The loop below can downgrade it
                    // to Unknown.
                    resource.StatusCode = (sqlex.State == 1 ? ResourceStatusCode.Warning : ResourceStatusCode.Warning);

                    // Collects every error message, one per line. If any error carries one of the
                    // listed numbers, the status becomes Unknown, meaning the check could not run
                    // rather than that it reported a problem.
                    foreach (SqlError error in sqlex.Errors)
                    {
                        if(resource.LogText != null && resource.LogText.Length > 0){
                            resource.LogText += Environment.NewLine;
                        }

                        resource.LogText += error.Message;

                        // syntax, access and other connection/execute errors
                        if (error.Number == 4060 || error.Number == 18456 || error.Number == -1)
                        {
                            resource.StatusCode = ResourceStatusCode.Unknown;
                        }
                    }

                    // On Unknown, LogText is replaced by the resource's ToString(), evaluated
                    // while LogText still holds the collected messages. Otherwise only the
                    // exception's Message is kept.
                    if(resource.StatusCode == ResourceStatusCode.Unknown){
                        resource.LogText = resource.ToString();
                    } else {
                        resource.LogText = sqlex.Message;
                    }
                }
                catch (System.Exception ex)
                {
                    // Non-SQL failures are reported as Warning. These include an unknown
                    // connection string name, a bad CommandType value, or a return value that
                    // cannot be cast to int.
                    resource.StatusCode = ResourceStatusCode.Warning;
                    resource.LogText = string.Format("Failed to evaluate SQL Resource '{0}' with description '{1}'. Exception: '{2}'.",
                                    sqlStatementCheck.DisplayName,
                                    sqlStatementCheck.Description,
                                    ex.Message);

                    // resource.ToString() is evaluated while LogText still holds the formatted
                    // message, and its result becomes the final LogText.
                    resource.LogText = resource.ToString();
                }
            }
        }

        /// <summary>
        /// For each Jobs element, runs one query that lists every SQL Agent job with its last run.
        /// It turns each job into a resource, then applies either the matching Specific entry or
        /// the Jobs-level thresholds. A placeholder "SQL Jobs" resource is added only when the
        /// whole query fails.
        /// </summary>
        private void Jobs(CYNOVIK.Libraries.Contracts.DataContracts.Source source, XElement connection)
        {
                // Every Jobs element under the connection produces its own configuration and
                // therefore its own full pass over all jobs. Enabled and
                // UseCustomSQLStatementForConnection must parse as booleans. DurationWarning and
                // DurationException fall back to "-1", which the checks below treat as not set.
                var jobsConfigurations = connection.Descendants("Jobs").Select(
                    item =>
                        new 
                        { 
                            ConnectionStringName = connection.Element("ConnectionStringName").Value,
                            ApplicationId = Int32.Parse(item.Element("ApplicationId").Value),
                            CategoryId = Int32.Parse(item.Element("CategoryId").Value),
                            Enabled = Boolean.Parse(item.ElementValue("Enabled", "false")),
                            WarningTimeSpan = item.ElementValue("WarningTimeSpan", string.Empty),
                            ExceptionTimeSpan = item.ElementValue("ExceptionTimeSpan", string.Empty),
                            DurationWarning = Int32.Parse(item.ElementValue("DurationWarning", "-1")),
                            DurationException = Int32.Parse(item.ElementValue("DurationException", "-1")),
                            UseCustomSQLStatementForConnection = Boolean.Parse(item.ElementValue("UseCustomSQLStatementForConnection", "false"))
                        });

                // Specific entries are gathered from every Jobs element of this connection and
                // shared by all passes. JobName is mandatory, and ExpectedState is true unless its
                // text is something other than "Enabled".
                var specificJobTimeSpans = connection.Descendants("Jobs").Descendants("Specific").Select(
                    item =>
                        new
                        {
                            ApplicationId = Int32.Parse(item.Element("ApplicationId").Value),
                            CategoryId = Int32.Parse(item.Element("CategoryId").Value),
                            JobName = item.ElementValue("JobName", string.Empty, isMandatory: true),
                            Description = item.ElementValue("Description", string.Empty),
                            ExpectedState =  (item.ElementValue("ExpectedState", "Enabled") == "Enabled"),
                            WarningTimeSpan = item.ElementValue("WarningTimeSpan", string.Empty),
                            ExceptionTimeSpan = item.ElementValue("ExceptionTimeSpan", string.Empty),
                            DurationWarning = Int32.Parse(item.ElementValue("DurationWarning", "-1")),
                            DurationException = Int32.Parse(item.ElementValue("DurationException", "-1"))
                        });

            foreach (var jobsConfiguration in jobsConfigurations)
            {
                // Stands for the whole jobs check of this connection. It is added to the source
                // only from the catch blocks, so a successful run reports only the individual
                // jobs.
                CYNOVIK.Libraries.Contracts.DataContracts.Resource resource = new CYNOVIK.Libraries.Contracts.DataContracts.Resource()
                {
                    ApplicationId = jobsConfiguration.ApplicationId,
                    CategoryId = jobsConfiguration.CategoryId,
                    StatusCode = ResourceStatusCode.Unknown,
                    Name = "SQL Jobs",
                    Description = string.Format("SQL Jobs for instance with connection string name='{0}', ApplicationId='{1}', CategoryId='{2}'.", jobsConfiguration.ConnectionStringName, jobsConfiguration.ApplicationId, jobsConfiguration.CategoryId)
                };

                try
                {
                    using (SqlConnection sqlConnection = new SqlConnection(GetConnectionStringByName(jobsConfiguration.ConnectionStringName)))
                    {
                        using (SqlCommand command = sqlConnection.CreateCommand())
                        {
                            Trace.WriteLine(string.Format("Using Connection with name='{0}', Connection timeout = '{1}'.", jobsConfiguration.ConnectionStringName, sqlConnection.ConnectionTimeout));

                            // When enabled, the built-in query is replaced by the text that
                            // SqlStatements.Get returns. That statement must return the same
                            // column names read below: JobName, Description, Enabled,
                            // CurrentStatus, LastRunTime, LastRunStatus and LastRunDuration.
                            if (jobsConfiguration.UseCustomSQLStatementForConnection)
                            {
                                string customSQLStatement = string.Empty;
                               
                                try
                                {
                                    customSQLStatement = SqlStatements.Get("JobHistory.sql");
                                }
                                catch
                                {
                                    throw;
                                }

                                command.CommandText = customSQLStatement;
                            }
                            else
                            {
                                // Fills a table variable from sys.xp_sqlagent_enum_jobs, then pads
                                // run times to six digits so the substring slices line up; for
                                // example '93015' becomes '093015', which reads as 09:30:15. Each
                                // job is joined to its step_id 0 history row for the last run.
                                // LastRunTime is built as a yyyy-mm-dd hh:mi:ss string converted
                                // with style 121. LastRunDuration turns the packed duration into
                                // seconds; for example 12345 gives 1*3600 + 23*60 + 45 = 5025.
                                command.CommandText =  @"SET  NOCOUNT ON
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
DECLARE @is_sysadmin INT
SET @is_sysadmin = isnull(is_srvrolemember('sysadmin'), 0)
SET @job_owner = suser_sname()
INSERT INTO @xp_results
  EXECUTE sys.xp_sqlagent_enum_jobs @is_sysadmin, @job_owner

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

                            // Text is used for both the built-in and the custom statement, so a
                            // custom JobHistory.sql must be a batch, not a procedure name.
                            command.CommandType = CommandType.Text;

                            SqlParameter returnValue;
                            returnValue = command.Parameters.Add("@RETURN_VALUE", SqlDbType.Int);
                            returnValue.Direction = ParameterDirection.ReturnValue;

                            sqlConnection.Open();

                            using (SqlDataReader sqlDataReader = command.ExecuteReader())
                            {
                                while (sqlDataReader.Read())
                                {
                                    // One resource per job row. It gets the pass's application and
                                    // category, which a Specific entry may replace later.
                                    CYNOVIK.Libraries.Contracts.DataContracts.Resource newResource = new CYNOVIK.Libraries.Contracts.DataContracts.Resource
                                    {
                                        ApplicationId = jobsConfiguration.ApplicationId,
                                        CategoryId = jobsConfiguration.CategoryId,
                                        StatusCode = ResourceStatusCode.Unknown
                                    };

                                    // With Enabled true, every job on the instance is reported.
                                    // With Enabled false, only jobs that match a Specific entry
                                    // are added, further down. Because the object is added by
                                    // reference, the status set after this line still shows in the
                                    // report.
                                    if (jobsConfiguration.Enabled)
                                    {
                                        source.Resources.Add(newResource);
                                    } 
                                                                    
                                    // string.Format turns DBNull into an empty string, so a job
                                    // with no sysjobs match gets an empty name instead of
                                    // throwing.
                                    newResource.Name = string.Format("{0}", sqlDataReader["JobName"]);
                                    newResource.Description = string.Format("{0}", sqlDataReader["Description"]);

                                    var LastRunStatus = string.Format("{0}", sqlDataReader["LastRunStatus"]);
                                    // A NULL LastRunTime, meaning the job never ran, formats to ""
                                    // and leaves lastRunTime at DateTime.MinValue. Every time-span
                                    // check below reads MinValue as never run.
                                    var lastRunTimeString = string.Format("{0}", sqlDataReader["LastRunTime"]);
                                    DateTime lastRunTime = DateTime.MinValue;

                                    if (!string.IsNullOrEmpty(lastRunTimeString))
                                    {
                                        lastRunTime = DateTime.Parse(lastRunTimeString);
                                    }
                                    
                                    // The query returns 0 when there is no history row or no
                                    // positive duration, so this parse normally sees a whole
                                    // number of seconds.
                                    int lastRunDuration = int.Parse(sqlDataReader["LastRunDuration"].ToString());

                                    // Anything other than "Success" sets Warning. This includes
                                    // the empty status of a job that never ran. The threshold
                                    // checks below can only set Warning, never Ok, so a failed
                                    // last run stays Warning whatever the thresholds say.
                                    if (LastRunStatus != "Success")
                                    {
                                        newResource.StatusCode = ResourceStatusCode.Warning;
                                        newResource.LogText = string.Format("There is a problem with SQL job '{0}'. Last operation state='{1}'. CurrentStatus='{2}'. Last Run='{3}', Took '{4}' seconds", newResource.Name, LastRunStatus, sqlDataReader["CurrentStatus"], lastRunTime, lastRunDuration);
                                    }
                                    else
                                    {
                                        newResource.StatusCode = ResourceStatusCode.Ok;
                                        newResource.LogText = string.Format("Last run='{0}' took '{1}' seconds. State='{2}'", lastRunTime, lastRunDuration, Convert.ToBoolean(sqlDataReader["Enabled"]) ? "Enabled" : "Disabled");
                                    }

                                    // Names are compared case-insensitively, and the first
                                    // matching Specific entry wins. A match replaces all the
                                    // Jobs-level threshold checks in the else-if chain further
                                    // down, even when the Specific entry sets no thresholds at
                                    // all.
                                    if (specificJobTimeSpans != null && specificJobTimeSpans.FirstOrDefault(s => s.JobName.ToLower() == newResource.Name.ToLower()) != null)
                                    {
                                        // Get specific timespan thresholds for given SQL job and override top level JobsConfiguration settings
                                        var specificJobTimeSpanSettings = specificJobTimeSpans.Where(s => s.JobName.ToLower() == newResource.Name.ToLower()).FirstOrDefault();

                                        // Makes sure a job named in a Specific entry is reported
                                        // even when the Jobs-level Enabled flag is false. With
                                        // Enabled true, it was already added earlier.
                                        if(!jobsConfiguration.Enabled)
                                        {
                                            source.Resources.Add(newResource);
                                        }

                                        // The Specific description is added directly after the
                                        // job's own description, with no separator.
                                        if(!string.IsNullOrEmpty(specificJobTimeSpanSettings.Description)){
                                            newResource.Description += specificJobTimeSpanSettings.Description;
                                        }

                                        newResource.ApplicationId = specificJobTimeSpanSettings.ApplicationId;
                                        newResource.CategoryId = specificJobTimeSpanSettings.CategoryId;

                                        // An enabled state that differs from ExpectedState sets
                                        // Warning and skips every threshold check for this job.
                                        if (Convert.ToBoolean(sqlDataReader["Enabled"]) != specificJobTimeSpanSettings.ExpectedState)
                                        {
                                            newResource.StatusCode = ResourceStatusCode.Warning;
                                            newResource.LogText = string.Format("SQL job is not in expected state. Current state is '{0}'", specificJobTimeSpanSettings.ExpectedState ? "Enabled" : "Disabled");
                                        }
                                        else
                                        {
                                            // A job that never ran, with a warning or exception
                                            // time span configured, is marked Warning, and
                                            // continue moves on to the next row. With only
                                            // duration thresholds it falls through, and its
                                            // duration of 0 cannot exceed any of them.
                                            if(lastRunTime == DateTime.MinValue)
                                            {
                                                if(!string.IsNullOrEmpty(specificJobTimeSpanSettings.WarningTimeSpan) || !string.IsNullOrEmpty(specificJobTimeSpanSettings.ExceptionTimeSpan))
                                                {
                                                    newResource.StatusCode = ResourceStatusCode.Warning;
                                                    newResource.LogText = string.Format("Failed to evaluate SQL job since it has not yet execeuted. WarningTimeSpan '{0}' and/or ExceptionTimeSpan has been configured '{1}'", specificJobTimeSpanSettings.WarningTimeSpan, specificJobTimeSpanSettings.ExceptionTimeSpan);
                                                    continue;
                                                }
                                            }

                                            // Only the first configured rule in this chain is
                                            // checked: the exception time span, then the warning
                                            // time span, then the exception duration, then the
                                            // warning duration. For example, with
                                            // ExceptionTimeSpan "2.00:00:00" and DurationWarning
                                            // 60, a job that ran three days ago for 10 seconds
                                            // gets Warning for its age, and its duration is never
                                            // looked at.
                                            if (!string.IsNullOrEmpty(specificJobTimeSpanSettings.ExceptionTimeSpan))
                                            {
                                                // TimeSpan.Parse accepts forms such as "1.00:00:00"
                                                // for one day or "06:00:00" for six hours. An
                                                // invalid string throws FormatException, which ends
                                                // this whole pass in the general catch. Jobs already
                                                // added stay in the report.
                                                var timeSpanSetting = TimeSpan.Parse(specificJobTimeSpanSettings.ExceptionTimeSpan);
                                                
                                                // For example, with a 1-day span and a last run 30
                                                // hours ago, lastRunTime is earlier than now minus
                                                // 24 hours, so the status becomes Warning. A run 20
                                                // hours ago leaves the status as it was.
                                                if (lastRunTime != DateTime.MinValue && lastRunTime < DateTime.Now.Subtract(timeSpanSetting))
                                                {
                                                    newResource.StatusCode = ResourceStatusCode.Warning;
                                                    newResource.LogText = string.Format("SQL job has NOT run in a timely fashion; Last run was at '{0}'. Last run is not allowed to be older than '{5}' calculated from now with time span: '{1}:{2}:{3}:{4}' [days:hours:minutes:seconds].", lastRunTime, timeSpanSetting.Days, timeSpanSetting.Hours, timeSpanSetting.Minutes, timeSpanSetting.Seconds, DateTime.Now.Subtract(timeSpanSetting).ToString());
                                                }
                                            }
                                            else if(!string.IsNullOrEmpty(specificJobTimeSpanSettings.WarningTimeSpan))
                                            {
                                                var timeSpanSetting = TimeSpan.Parse(specificJobTimeSpanSettings.WarningTimeSpan);
                                                
                                                if (lastRunTime != DateTime.MinValue && lastRunTime < DateTime.Now.Subtract(timeSpanSetting))
                                                {
                                                    newResource.StatusCode = ResourceStatusCode.Warning;
                                                    newResource.LogText = string.Format("SQL job has NOT run in a timely fashion; Last run was at '{0}'. Last run is not allowed to be older than '{5}' calculated from now with time span: '{1}:{2}:{3}:{4}' [days:hours:minutes:seconds].", lastRunTime, timeSpanSetting.Days, timeSpanSetting.Hours, timeSpanSetting.Minutes, timeSpanSetting.Seconds, DateTime.Now.Subtract(timeSpanSetting).ToString());
                                                }
                                            }
                                            else if(specificJobTimeSpanSettings.DurationException > -1 && lastRunDuration > specificJobTimeSpanSettings.DurationException)
                                            {
                                                newResource.StatusCode = ResourceStatusCode.Warning;
                                                newResource.LogText = string.Format("SQL job took too long time to execute. Last run duration was '{0}' seconds and exception threshold is '{1}' seconds", lastRunDuration, specificJobTimeSpanSettings.DurationException);
                                            }
                                            else if (specificJobTimeSpanSettings.DurationWarning > -1 && lastRunDuration > specificJobTimeSpanSettings.DurationWarning)
                                            {
                                                newResource.LogText = string.Format("SQL job took too long time to execute. Last run duration was '{0}' seconds and warning threshold is '{1}' seconds", lastRunDuration, specificJobTimeSpanSettings.DurationWarning);
                                                newResource.StatusCode = ResourceStatusCode.Warning;
                                            }
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(jobsConfiguration.ExceptionTimeSpan))
                                    {
                                        var timeSpanSetting = TimeSpan.Parse(jobsConfiguration.ExceptionTimeSpan);

                                        if (lastRunTime != DateTime.MinValue && lastRunTime < DateTime.Now.Subtract(timeSpanSetting))
                                        {
                                            newResource.StatusCode = ResourceStatusCode.Warning;
                                            newResource.LogText = string.Format("SQL job has NOT run in a timely fashion; Last run was at '{0}'. Last run is not allowed to be older than '{5}' calculated from now with time span: '{1}:{2}:{3}:{4}' [days:hours:minutes:seconds].", lastRunTime, timeSpanSetting.Days, timeSpanSetting.Hours, timeSpanSetting.Minutes, timeSpanSetting.Seconds, DateTime.Now.Subtract(timeSpanSetting).ToString());
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(jobsConfiguration.WarningTimeSpan))
                                    {
                                        var timeSpanSetting = TimeSpan.Parse(jobsConfiguration.WarningTimeSpan);

                                        if (lastRunTime != DateTime.MinValue && lastRunTime < DateTime.Now.Subtract(timeSpanSetting))
                                        {
                                            newResource.StatusCode = ResourceStatusCode.Warning;
                                            newResource.LogText = string.Format("SQL job has NOT run in a timely fashion; Last run was at '{0}'. Last run is not allowed to be older than '{5}' calculated from now with time span: '{1}:{2}:{3}:{4}' [days:hours:minutes:seconds].", lastRunTime, timeSpanSetting.Days, timeSpanSetting.Hours, timeSpanSetting.Minutes, timeSpanSetting.Seconds, DateTime.Now.Subtract(timeSpanSetting).ToString());
                                        }
                                    }
                                    else if (jobsConfiguration.DurationException > -1 && lastRunDuration > jobsConfiguration.DurationException)
                                    {
                                        newResource.StatusCode = ResourceStatusCode.Warning;
                                        newResource.LogText = string.Format("SQL job took too long time to execute. Last run duration was '{0}' seconds and exception threshold is '{1}' seconds", lastRunDuration, jobsConfiguration.DurationException);
                                    }
                                    else if (jobsConfiguration.DurationWarning > -1 && lastRunDuration > jobsConfiguration.DurationWarning)
                                    {
                                        newResource.LogText = string.Format("SQL job took too long time to execute. Last run duration was '{0}' seconds and warning threshold is '{1}' seconds", lastRunDuration, jobsConfiguration.DurationWarning);
                                        newResource.StatusCode = ResourceStatusCode.Warning;
                                    }
                                }

                                sqlDataReader.Close();
                            }
                        }
                    }
                }
                catch (SqlException sqlex)
                {
                    // Warning is the default for any SqlException, and the listed error numbers
                    // change it to Unknown. Only the placeholder resource records the failure. Job
                    // resources added before the error stay in the report with whatever status
                    // they had reached.
                    resource.StatusCode = (sqlex.State == 1 ? ResourceStatusCode.Warning : ResourceStatusCode.Warning);

                    foreach (SqlError error in sqlex.Errors)
                    {
                        // syntax, access and other connection/execute errors
                        if (error.Number == 4060 || error.Number == 18456 || error.Number == -1)
                        {
                            resource.StatusCode = ResourceStatusCode.Unknown;
                        }
                    }

                    // The message names the connection and the rights the query needs on msdb and
                    // master. It is then replaced by the placeholder's ToString(), evaluated while
                    // it still holds this text.
                    resource.LogText = string.Format("Failed to evaluate SQL Jobs checks for connection '{0}'. Exception: '{1}'. Please check SQL statement and ensure that the user has at least logon and 'SQLAgentReaderRole' rights assigned on MSDB database and 'DataReader' role on Master database.",
                                        jobsConfiguration.ConnectionStringName == null ? "No named connection string identified" : jobsConfiguration.ConnectionStringName,
                                        sqlex.Message);

                    resource.LogText = resource.ToString();
                    source.Resources.Add(resource);
                }
                catch (System.Exception ex)
                {
                    // Any other failure is traced and recorded on the placeholder as Warning.
                    // Examples are an unknown connection string name, a time span that cannot be
                    // parsed, or a failing custom statement lookup.
                    Trace.WriteLine(ex.Message);
                    resource.LogText = ex.Message;
                    resource.LogText = resource.ToString();
                    resource.StatusCode = ResourceStatusCode.Warning;
                    source.Resources.Add(resource);
                }
            }
        }

        /// <summary>
        /// Uses only the first SizeChecks element of the connection, so a connection without one
        /// produces no size resources. It runs one query that returns a size per database and file
        /// type, and compares each row with either a Specific override or the connection-wide
        /// thresholds.
        /// </summary>
        private void SizeChecks(CYNOVIK.Libraries.Contracts.DataContracts.Source source, XElement connection)
        {
            // ExceptionSizeMB is mandatory, and the warning and transaction-log thresholds fall
            // back to "0", which the checks below treat as not set. Parsing happens inside
            // FirstOrDefault, before any try, so a non-numeric value escapes to Source.
            var sizeChecksInitialConfigListResult = connection.Descendants("SizeChecks").
                            Select(item => new 
                            {
                                ApplicationId = Int32.Parse(item.ElementValue("ApplicationId", string.Empty, isMandatory: true)),
                                CategoryId = Int32.Parse(item.ElementValue("CategoryId", string.Empty, isMandatory: true)),
                                ConnectionStringName = connection.ElementValue("ConnectionStringName", string.Empty, isMandatory: true),
                                WarningSizeMB = Int32.Parse(item.ElementValue("WarningSizeMB", "0")),
                                ExceptionSizeMB = Int32.Parse(item.ElementValue("ExceptionSizeMB", string.Empty, isMandatory: true)),
                                TransactionLogWarningSizeMB = Int32.Parse(item.ElementValue("TransactionLogWarningSizeMB", "0")),
                                TransactionLogExceptionSizeMB = Int32.Parse(item.ElementValue("TransactionLogExceptionSizeMB", "0"))
                            }).FirstOrDefault();

            if(sizeChecksInitialConfigListResult == null)
            {
                return;
            }

            // Override entries are matched by DatabaseName. An ApplicationId or CategoryId of 0
            // keeps the connection-wide value.
            var sizeConfigListOverride = connection.Descendants("SizeChecks").Descendants("Specific").Select(
                item =>
                    new
                    {
                        DatabaseName = item.ElementValue("DatabaseName", string.Empty, true),
                        ApplicationId = Int32.Parse(item.ElementValue("ApplicationId", "0")),
                        CategoryId = Int32.Parse(item.ElementValue("CategoryId", "0")),
                        WarningSizeMB = Int32.Parse(item.ElementValue("WarningSizeMB", "0")),
                        ExceptionSizeMB = Int32.Parse(item.ElementValue("ExceptionSizeMB", string.Empty, true)),
                        TransactionLogWarningSizeMB = Int32.Parse(item.ElementValue("TransactionLogWarningSizeMB", "0")),
                        TransactionLogExceptionSizeMB = Int32.Parse(item.ElementValue("TransactionLogExceptionSizeMB", "0")),
                        Description = item.ElementValue("Description", string.Empty)
                    });

            // Produces one row per database and file type, such as ROWS for data and LOG, with
            // tempdb excluded. sys.master_files sizes are counted in 8 KB pages, so pages*8/1024
            // gives whole megabytes, using integer division. For example, 12800 pages gives 100
            // MB, and 100 pages gives 0 MB.
            var sqlSQLDatabaseSizeList =
                @"SELECT 
	DB_NAME(mf.database_id) AS DatabaseName
	, (sum(mf.size)*8)/1024 AS SizeMB
	,mf.type_desc
	,db.[recovery_model_desc], db.[collation_name], db.[state_desc],db.[user_access_desc]
FROM [sys].[master_files] mf JOIN sys.databases db ON mf.database_id = db.database_id
WHERE  DB_NAME(mf.database_id) <> 'TEMPDB' 
group by mf.database_id, mf.type_Desc, [recovery_model_desc],[collation_name], db.[state_desc], [user_access_desc] 
ORDER BY DatabaseName, SizeMB DESC";

            // Created before the try so that both catch blocks always have an object to write to,
            // even when the failure happens before the first row.
            CYNOVIK.Libraries.Contracts.DataContracts.Resource resource = new CYNOVIK.Libraries.Contracts.DataContracts.Resource();

            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(GetConnectionStringByName(sizeChecksInitialConfigListResult.ConnectionStringName)))
                {
                    using (SqlCommand command = sqlConnection.CreateCommand())
                    {
                        command.CommandText = sqlSQLDatabaseSizeList;
                        command.CommandType = CommandType.Text;

                        SqlParameter returnValue;
                        returnValue = command.Parameters.Add("@RETURN_VALUE", SqlDbType.Int);
                        returnValue.Direction = ParameterDirection.ReturnValue;

                        sqlConnection.Open();

                        using (SqlDataReader sqlDataReader = command.ExecuteReader())
                        {
                            // The data row and the log row of the same database become two
                            // separate resources. The log one gets " - log" appended to its name.
                            while (sqlDataReader.Read())
                            {
                                resource = new CYNOVIK.Libraries.Contracts.DataContracts.Resource()
                                    {
                                        CategoryId = sizeChecksInitialConfigListResult.CategoryId,
                                        ApplicationId = sizeChecksInitialConfigListResult.ApplicationId,
                                        StatusCode = ResourceStatusCode.Ok,
                                        Description = string.Format("State: '{0}', Recovery Model: '{1}', Collation: '{2}', User Access Mode: '{3}'", sqlDataReader["state_desc"], sqlDataReader["recovery_model_desc"], sqlDataReader["collation_name"], sqlDataReader["user_access_desc"])
                                    };

                                // Added first and filled in afterwards. Because it is added by
                                // reference, the report shows the final name, status and log text.
                                source.Resources.Add(resource);
                                resource.Name = string.Format("{0}", sqlDataReader["DataBaseName"]);
                                var sizeMB = Int32.Parse(string.Format("{0}", sqlDataReader["SizeMB"]));

                                resource.LogText = string.Format("Size: {0} MB", sizeMB);

                                // The lookup uses the bare database name before any " - log"
                                // suffix is added, so one Specific entry governs both the data row
                                // and the log row of that database.
                                var sizeOverrideConfig = sizeConfigListOverride.Where(s => s.DatabaseName.ToLower() == resource.Name.ToLower()).FirstOrDefault();

                                var typeDesc = string.Format("{0}", sqlDataReader["type_desc"]).ToLower();

                                if(typeDesc == "log")
                                {
                                    resource.Name = resource.Name + " - log";
                                }

                                if (sizeOverrideConfig == null)
                                {
                                    // An ExceptionSizeMB of 0 is rejected when the first row
                                    // without an override is reached. The exception stops the
                                    // loop, so later databases are not reported, while rows added
                                    // before it stay in the list.
                                    if(sizeChecksInitialConfigListResult.ExceptionSizeMB == 0)
                                    {
                                        throw new System.Exception("ExceptionSizeMB must be set to a value larger than 0.");
                                    }

                                    // Data rows check the exception threshold first and the
                                    // warning threshold second, the warning only when above 0. Log
                                    // rows check only the log thresholds, each only when above 0.
                                    // For example, with 5000 and 4000, a 4500 MB data file gives
                                    // "Size warning" and 5200 MB gives "Size error"; both set
                                    // Warning.
                                    if (typeDesc != "log" && sizeMB > sizeChecksInitialConfigListResult.ExceptionSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = string.Format("Size error; Database is '{0}' MB and is larger than exception threshold '{1}' MB", sizeMB, sizeChecksInitialConfigListResult.ExceptionSizeMB);
                                    } 
                                    else if (typeDesc != "log" && sizeChecksInitialConfigListResult.WarningSizeMB > 0 && sizeMB > sizeChecksInitialConfigListResult.WarningSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = string.Format("Size warning; Database is '{0}' MB and is larger than warning threshold '{1}' MB", sizeMB, sizeChecksInitialConfigListResult.WarningSizeMB);
                                    }
                                    else if (typeDesc == "log" && sizeChecksInitialConfigListResult.TransactionLogExceptionSizeMB > 0 && sizeMB > sizeChecksInitialConfigListResult.TransactionLogExceptionSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = string.Format("Transaction log size error ; Total log size is '{0}' MB and is larger than exception threshold '{1}' MB", sizeMB, sizeChecksInitialConfigListResult.TransactionLogExceptionSizeMB);
                                    } 
                                    else if (typeDesc == "log" && sizeChecksInitialConfigListResult.TransactionLogWarningSizeMB > 0 && sizeMB > sizeChecksInitialConfigListResult.TransactionLogWarningSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = string.Format("Transaction log size warning; Total log size is '{0}' MB and is larger than warning threshold '{1}' MB", sizeMB, sizeChecksInitialConfigListResult.TransactionLogWarningSizeMB);
                                    }
                                }
                                else
                                {

                                    // Override ids of 0, the default when the element is missing,
                                    // keep the connection-wide application and category.
                                    if (sizeOverrideConfig.ApplicationId > 0)
                                    {
                                        resource.ApplicationId = sizeOverrideConfig.ApplicationId;
                                    }

                                    if (sizeOverrideConfig.CategoryId > 0)
                                    {
                                        resource.CategoryId = sizeOverrideConfig.CategoryId;
                                    }
                                    
                                    // The override's description replaces the state, recovery
                                    // model and collation text built from the row.
                                    resource.Description = sizeOverrideConfig.Description;

                                    // The override's ExceptionSizeMB is not checked against 0.
                                    // With 0, any data row above 0 MB is flagged with "Size
                                    // error".
                                    if (typeDesc != "log" && sizeMB > sizeOverrideConfig.ExceptionSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = string.Format("Size error; Database is '{0}' MB and is larger than exception threshold '{1}' MB", sizeMB, sizeOverrideConfig.ExceptionSizeMB);
                                    }
                                    else if (typeDesc != "log"  && sizeOverrideConfig.WarningSizeMB > 0 && sizeMB > sizeOverrideConfig.WarningSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = string.Format("Size warning; Database is '{0}' MB and is larger than warning threshold '{1}' MB", sizeMB, sizeOverrideConfig.WarningSizeMB);
                                    }
                                    else if (typeDesc == "log" && sizeOverrideConfig.TransactionLogExceptionSizeMB > 0 && sizeMB > sizeOverrideConfig.TransactionLogExceptionSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = string.Format("Transaction log size error ; Total log size is '{0}' MB and is larger than exception threshold '{1}' MB", sizeMB, sizeOverrideConfig.TransactionLogExceptionSizeMB);
                                    }
                                    else if (typeDesc == "log" && sizeOverrideConfig.TransactionLogWarningSizeMB > 0 && sizeMB > sizeOverrideConfig.TransactionLogWarningSizeMB)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText = string.Format("Transaction log size warning; Total log size is '{0}' MB and is larger than warning threshold '{1}' MB", sizeMB, sizeOverrideConfig.TransactionLogWarningSizeMB);
                                    }
                                }
                            }

                            sqlDataReader.Close();
                        }
                    }
                }
            }
            catch(SqlException sqlex)
            {

                // Warning is the default, and the listed error numbers set Unknown. The message is
                // written to the resource created before the try, or to the last row's resource
                // when the failure happened while reading rows.
                resource.StatusCode = (sqlex.State == 1 ? ResourceStatusCode.Warning : ResourceStatusCode.Warning);

                foreach (SqlError error in sqlex.Errors)
                {
                    // syntax, access and other connection/execute errors
                    if (error.Number == 4060 || error.Number == 18456)
                    {
                        resource.StatusCode = ResourceStatusCode.Unknown;
                    }
                }

                resource.LogText = string.Format("Failed to evaluate SQL Size checks for connection '{0}'. Exception: '{1}'",
                                                sizeChecksInitialConfigListResult == null ? "No named connection string identified" : sizeChecksInitialConfigListResult.ConnectionStringName,
                                                sqlex.Message);

                resource.LogText = resource.ToString();

            }
            catch (System.Exception ex)
            {
                // Any non-SQL failure sets Warning, with a message naming the connection string.
                // This covers an unknown connection string name and the ExceptionSizeMB rule
                // above.
                resource.StatusCode = ResourceStatusCode.Warning;
                resource.LogText = string.Format("Failed to evaluate SQL Size checks for connection '{0}'. Exception: '{1}'",
                                                sizeChecksInitialConfigListResult == null ? "No named connection string identified" : sizeChecksInitialConfigListResult.ConnectionStringName,
                                                ex.Message);

                resource.LogText = resource.ToString();
            }
        }

        /// <summary>
        /// Lists each database's latest full backup and reports one resource per database. Backups
        /// that are missing or older than the configured span are Warning. The "SQL Backups"
        /// resource is only added when the check itself fails.
        /// </summary>
        private void Backups(CYNOVIK.Libraries.Contracts.DataContracts.Source source, XElement connection)
        {
            CYNOVIK.Libraries.Contracts.DataContracts.Resource resource = new CYNOVIK.Libraries.Contracts.DataContracts.Resource() { Name = "SQL Backups", StatusCode = ResourceStatusCode.Unknown };

            try
            {
                // Keeps only full backups, type 'D', and takes the newest finish date per
                // database. A database that was never backed up gets NULL, and databases whose
                // name contains tempdb are skipped. The oldest backups are listed first.
                string SQLBackUpCheckList = @"SELECT  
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

                Trace.WriteLine("Get Global config for connection");

                // Only the first Backups element counts. ApplicationId, CategoryId and
                // ExceptionTimeSpan are read as mandatory, and the connection string name comes
                // from the enclosing Connection.
                var connectionStringConfig = connection.Descendants("Backups").Select(
                    item =>
                        new 
                        {
                            ApplicationId = Int32.Parse(item.ElementValue("ApplicationId", string.Empty, true)),
                            CategoryId = Int32.Parse(item.ElementValue("CategoryId", string.Empty, true)),
                            ConnectionStringName = connection.ElementValue("ConnectionStringName", string.Empty, true),
                            ExceptionTimeSpan = item.ElementValue("ExceptionTimeSpan", string.Empty, true),
                            Description = item.ElementValue("Description", string.Empty),
                        }).FirstOrDefault();

                // A connection without a Backups element adds nothing to the report.
                if (connectionStringConfig == null)
                {
                    return;
                }

                Trace.WriteLine("Get specific database backup setting -> Overrides default");

                // Backup child elements override the settings for one database, matched by name.
                // Their ids fall back to 0, which means keep the connection-wide id, and each must
                // supply its own ExceptionTimeSpan.
                var databaseBackUpOverrideConfigList = connection.Descendants("Backups").Descendants("Backup").Select(
                    item =>
                        new
                        {
                            DatabaseName = item.ElementValue("DatabaseName", string.Empty, true),
                            ApplicationId = Int32.Parse(item.ElementValue("ApplicationId", "0")),
                            CategoryId = Int32.Parse(item.ElementValue("CategoryId", "0")),
                            ExceptionTimeSpan = item.ElementValue("ExceptionTimeSpan", string.Empty, true),
                            Description = item.ElementValue("Description", string.Empty)
                        });

                using (SqlConnection sqlConnection = new SqlConnection(GetConnectionStringByName(connectionStringConfig.ConnectionStringName)))
                {
                    using (SqlCommand command = sqlConnection.CreateCommand())
                    {
                        command.CommandText = SQLBackUpCheckList;
                        command.CommandType = CommandType.Text;

                        SqlParameter returnValue;
                        returnValue = command.Parameters.Add("@RETURN_VALUE", SqlDbType.Int);
                        returnValue.Direction = ParameterDirection.ReturnValue;

                        sqlConnection.Open();

                        using (SqlDataReader sqlDataReader = command.ExecuteReader())
                        {
                            while (sqlDataReader.Read())
                            {
                                CYNOVIK.Libraries.Contracts.DataContracts.Resource newResource = new CYNOVIK.Libraries.Contracts.DataContracts.Resource()
                                {
                                    CategoryId = connectionStringConfig.CategoryId,
                                    ApplicationId = connectionStringConfig.ApplicationId,
                                    StatusCode = ResourceStatusCode.Unknown
                                };

                                // Added before evaluation, so the database appears in the report
                                // even if a later step throws for this row.
                                source.Resources.Add(newResource);
                                newResource.Name = string.Format("{0}", sqlDataReader["Name"]);

                                DateTime lastDatabaseBackUpDate = DateTime.MinValue;

                                // A NULL date means no full backup was found, so the status is set
                                // to Warning. The date stays DateTime.MinValue, which makes the
                                // age checks below skip this database.
                                if(sqlDataReader["last_db_backup_date"] == System.DBNull.Value)
                                {
                                    newResource.LogText = string.Format("Configuration warning; No backup was ever taken.", lastDatabaseBackUpDate);
                                    newResource.StatusCode = ResourceStatusCode.Warning;
                                }
                                else
                                {
                                    lastDatabaseBackUpDate = DateTime.Parse(string.Format("{0}", sqlDataReader["last_db_backup_date"]));
                                    newResource.LogText = string.Format("Last full backup taken was '{0}'.", lastDatabaseBackUpDate);
                                    newResource.StatusCode = ResourceStatusCode.Ok;
                                }

                                // Database names are matched case-insensitively, and the first
                                // matching Backup entry wins.
                                var databaseBackUpOverrideConfig = databaseBackUpOverrideConfigList.Where(t => t.DatabaseName.ToLower() == newResource.Name.ToLower()).FirstOrDefault();

                                if (databaseBackUpOverrideConfig == null)
                                {
                                    // A missing connection-wide span throws when the first
                                    // database without an override is reached. The general catch
                                    // then adds the failure resource, and databases already listed
                                    // stay in the report.
                                    if (string.IsNullOrEmpty(connectionStringConfig.ExceptionTimeSpan))
                                    {
                                        throw new System.Exception("ExceptionTimeSpan must be set.");
                                    }

                                    // For example, with "1.00:00:00" and a last full backup 30
                                    // hours ago, the date is earlier than now minus one day, so
                                    // the status becomes Warning with the "Outdated backup error"
                                    // text.
                                    var timeSpanSetting = TimeSpan.Parse(connectionStringConfig.ExceptionTimeSpan);

                                    if (lastDatabaseBackUpDate != DateTime.MinValue && lastDatabaseBackUpDate < DateTime.Now.Subtract(timeSpanSetting))
                                    {
                                        newResource.StatusCode = ResourceStatusCode.Warning;
                                        newResource.LogText = string.Format("Outdated backup error; Last full database backup was taken at '{0}'. Last backup is not allowed to be older than '{4}' calculated from now with time span: '{1}:{2}:{3}' [days:hours:minutes].", lastDatabaseBackUpDate, timeSpanSetting.Days, timeSpanSetting.Hours, timeSpanSetting.Minutes, DateTime.Now.Subtract(timeSpanSetting).ToString());
                                    }
                                }
                                else
                                {
                                    // Only positive override ids replace the connection-wide
                                    // application and category.
                                    if (databaseBackUpOverrideConfig.ApplicationId > 0)
                                    {
                                        newResource.ApplicationId = databaseBackUpOverrideConfig.ApplicationId;
                                    }

                                    if (databaseBackUpOverrideConfig.CategoryId > 0)
                                    {
                                        newResource.CategoryId = databaseBackUpOverrideConfig.CategoryId;
                                    }

                                    newResource.Description = databaseBackUpOverrideConfig.Description;

                                    // The override's own span is parsed and used, and the
                                    // connection-wide span is ignored for this database. A backup
                                    // older than now minus that span is marked Warning.
                                    var timeSpanSetting = TimeSpan.Parse(databaseBackUpOverrideConfig.ExceptionTimeSpan);
                                    if (lastDatabaseBackUpDate != DateTime.MinValue && lastDatabaseBackUpDate < DateTime.Now.Subtract(timeSpanSetting))
                                    {
                                        newResource.StatusCode = ResourceStatusCode.Warning;
                                        newResource.LogText = string.Format("Last backup taken was '{0}' and is older then Exception time threshold (days='{1}', hours='{2}', minutes={3} seconds='{4}').", lastDatabaseBackUpDate, timeSpanSetting.Days, timeSpanSetting.Hours, timeSpanSetting.Minutes, timeSpanSetting.Seconds);
                                    }
                                }
                            }

                            sqlDataReader.Close();
                        }
                    }
                }
            }
            catch (SqlException sqlex)
            {

                // Warning is the default, and the listed error numbers set Unknown. The failure
                // resource is added to the report with the connection string name read again from
                // the XML.
                resource.StatusCode = (sqlex.State == 1 ? ResourceStatusCode.Warning : ResourceStatusCode.Warning);

                foreach (SqlError error in sqlex.Errors)
                {
                    // syntax, access and other connection/execute errors
                    if (error.Number == 4060 || error.Number == 18456)
                    {
                        resource.StatusCode = ResourceStatusCode.Unknown;
                    }
                }

                resource.LogText = string.Format("Failed to evaluate backup checks for connection '{0}'. Exception: '{1}'.",
                                connection.ElementValue("ConnectionStringName", string.Empty, true),
                                sqlex.Message);

                    resource.LogText = resource.ToString();
                    source.Resources.Add(resource);

            }
            catch (System.Exception ex)
            {
                // Any other failure, such as an unknown connection string name, a missing span or
                // a span that cannot be parsed, is reported as Warning on the "SQL Backups"
                // resource.
                resource.StatusCode = ResourceStatusCode.Warning;
                resource.LogText = string.Format("Failed to evaluate backup checks for connection '{0}'. Exception: '{1}'.",
                                connection.ElementValue("ConnectionStringName", string.Empty, true),
                                ex.Message);

                resource.LogText = resource.ToString();
                source.Resources.Add(resource);
            }
        }

        /// <summary>
        /// Checks the caller first, then returns the cached or freshly built configuration.
        /// Unexpected errors are traced and returned as a 500 response instead of being thrown.
        /// </summary>
        public override ApiCollection Configuration()
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString(), "IM Monitor Agent - SQL");
                return Response_InternalServerError("500", "Error during configuration", ex.Message);
            }
        }

        /// <summary>
        /// The order matters. The posted JSON is parsed, its XML is validated against the XSD, and
        /// only then are the settings file and app config written, so invalid XML leaves both
        /// unchanged. The cache entry is removed after the writes, so the configuration returned at
        /// the end is rebuilt from the new files.
        /// </summary>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                var settingsModel = LoadSettings(settings);                                
                var validator = new XmlXsdValidator();

                // Both the settings XML and the schema are turned into streams for the validator.
                // The validator's collected errors go back in the 400 response.
                if(!validator.IsValidXmlEx(GenerateStreamFromString(settingsModel.Settings), GenerateStreamFromString(ReadXsdFile())))
                {
                    return Response_BadRequest("400", "Error in XML", "Error while saving settings", validator.Errors);
                }

                try
                {
                    VerifyConnectionStringsExistsWithinAppSettings(settingsModel);
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message, "IM Monitor Agent - SQL");
                    return Response_BadRequest("400", "Error in configuration", ex.Message);
                }

                // The XML settings file is written before the environment and connection strings
                // in the app config. A failure between the two writes leaves the new XML in place
                // and ends in the 500 response.
                WriteToSettingsFile(settingsModel.Settings);
                SaveToAppConfig(settingsModel);

                // Removes only this instance's key. GetCollectionConfiguration then misses the
                // cache and rereads the files.
                Cache cache = new Cache();
                cache.Remove(_configurationCacheKey);

                return Response_Ok(GetCollectionConfiguration());
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString(), "IM Monitor Agent - SQL");
                return Response_InternalServerError("500", "Error while saving settings", ex.ToString());
            }
        }

        private void VerifyConnectionStringsExistsWithinAppSettings(SettingsModel settingsModel)
        {
        }

        private void TestSQLConnection(ConnectionStringSettings connectionStringSettings)
        {
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionStringSettings.ConnectionString))
                {
                    using (SqlCommand command = sqlConnection.CreateCommand())
                    {
                        command.CommandText = "SELECT GETDATE()";
                        command.CommandType = CommandType.Text;

                        sqlConnection.Open();

                        command.ExecuteReader();
                    }
                }
            }
            catch(SqlException sqlex)
            {
                string errors = string.Empty;
                foreach (SqlError error in sqlex.Errors)
                {
                    errors += error.Message;
                }

                throw new System.Exception(string.Format("Connection test failed for named connection '{0}'. Errors: '{1}'",
                                             connectionStringSettings.Name,
                                             errors));
            }
        }

        /// <summary>
        /// Reads the XSD that sits next to the assembly. It removes the exact utf-16 declaration
        /// followed by CRLF; a declaration with other spacing or line endings is left in place. A
        /// missing file throws, which SaveConfiguration turns into a 500 response.
        /// </summary>
        protected string ReadXsdFile()
        {
            StreamReader sr = new StreamReader(String.Format("{0}\\IM.Monitoring.SQL.xsd", AssemblyDirectory));
            string contents = sr.ReadToEnd();

            sr.Close();

            return contents.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n", "");
        }

        /// <summary>
        /// The Environment app setting is written only when String.Compare reports a difference,
        /// which is case-sensitive, and the in-memory settings are updated to match. All posted
        /// connection strings are then passed to SetConnectionStrings in one list.
        /// </summary>
        private void SaveToAppConfig(SettingsModel settingsModel)
        {
            if (String.Compare(_settings.Environment, settingsModel.Environment) != 0)
            {
                SetAppSetting("Environment", settingsModel.Environment);
                _settings.Environment = settingsModel.Environment;
            }

            SetConnectionStrings(
                settingsModel.ConnectionStrings.Select(
                    cs => new ConnectionStringSettings()
                    {
                        Name = cs.Name,
                        ConnectionString = cs.Value,
                        ProviderName = cs.ProviderName
                    }).ToList());

        }

        /// <summary>
        /// Expects a JSON object with Environment, Settings (the XML as a string) and a
        /// ConnectionStrings array. For example,
        /// {"Environment":"Test","Settings":"&lt;SQL/&gt;","ConnectionStrings":[{"Name":"Main","Value":"...","ProviderName":"..."}]}.
        /// A missing Environment or Settings gives null. A missing ConnectionStrings makes ToObject
        /// throw, which SaveConfiguration reports as a 500 response.
        /// </summary>
        private SettingsModel LoadSettings(string jsonSettings)
        {
            var retVal = new SettingsModel();
            
            var jsonObject = JToken.Parse(jsonSettings);
            retVal.Environment = (string)jsonObject.SelectToken("Environment");
            retVal.Settings = (string)jsonObject.SelectToken("Settings");
            retVal.ConnectionStrings = jsonObject.SelectToken("ConnectionStrings").ToObject<List<ConnectionString>>();
            
            return retVal;
        }

        /// <summary>
        /// On a cache miss, it builds the settings JSON from the current environment, the XML
        /// settings text and every configured connection string, adds the schema, and caches the
        /// result for DefaultCacheTime. The result is always wrapped as a collection with one item,
        /// whether it came from the cache or was just built.
        /// </summary>
        private CYNOVIK.Libraries.Model.Api.v2.Collection GetCollectionConfiguration()
        {
            Cache cache = new Cache();

            var remoteConfiguration = (Libraries.Model.Api.v2.RemoteConfiguration)cache.Get(_configurationCacheKey);

            if (remoteConfiguration == null)
            {
                remoteConfiguration = new Libraries.Model.Api.v2.RemoteConfiguration();

                JObject joSettings = JObject.FromObject(new SettingsModel()
                {
                    Environment = _settings.Environment,
                    Settings = ReadFromSettingsFile(),
                    ConnectionStrings = GetAllConnectionStrings()
                });

                // Formatting.None produces compact JSON, which is stored as a string inside
                // RemoteConfiguration rather than as a nested object.
                remoteConfiguration.Settings = joSettings.ToString(Newtonsoft.Json.Formatting.None);

                remoteConfiguration.Schema = ReadSchema();

                cache.Add(_configurationCacheKey, remoteConfiguration, CachePriority.Default, _settings.DefaultCacheTime);
            }

            var collection = new Libraries.Model.Api.v2.Collection() { Version = _version, Items = new List<Libraries.Model.Api.v2.Item>() };
            var item = new Libraries.Model.Api.v2.Item();

            item.Data = remoteConfiguration;
            collection.Items.Add(item);

            return collection;
        }

        /// <summary>
        /// Copies every entry of the connectionStrings section, including any inherited from
        /// higher-level configuration files, with the full connection string values. The result
        /// keeps the order of the configuration collection.
        /// </summary>
        public List<ConnectionString> GetAllConnectionStrings()
        {
            List<ConnectionString> retVal = new List<ConnectionString>();
            
            ConnectionStringSettingsCollection settings = ConfigurationManager.ConnectionStrings;

            foreach (ConnectionStringSettings cs in settings)
            {
                retVal.Add(new ConnectionString()
                    { 
                        Name = cs.Name, 
                        Value = cs.ConnectionString, 
                        ProviderName = cs.ProviderName 
                    });
            }

            return retVal;
        }

        /// <summary>
        /// UriBuilder.Path keeps URI escaping, so UnescapeDataString is needed to turn a folder
        /// name like "My%20Agent" back into "My Agent" before taking the directory. ReadXsdFile
        /// builds its path from this value.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }
    }
}
