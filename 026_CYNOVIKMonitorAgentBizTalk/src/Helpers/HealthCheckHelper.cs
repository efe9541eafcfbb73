/*
 * Checks the consistency of the message box and tracking databases reachable from the configured
 * management database, turning each check into a Resource status, and also offers plain counts and
 * repair actions. Every query starts from _settings.ConnectionString: the management catalog is
 * read to find each message box database and the tracking database, and new connection strings are
 * built from the same base with only server and catalog swapped. DoHealthCheck runs the checks in
 * a fixed order and each check catches its own failures as Unavailable. The public count methods
 * log and swallow query errors, while the remove and repair methods log and rethrow. Warning and
 * error thresholds are read once in the constructor.
 */
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
   /// <summary>
   /// Logs through the Log4NetLogger base under the name "HealthCheckHelper". Each public call
   /// opens its own short-lived connections, so no connection is held between calls.
   /// </summary>
   public class HealthCheckHelper : Log4NetLogger
    {
        /// <summary>
        /// Holds the settings cast in the constructor. Its ConnectionString is the base for every
        /// connection built here.
        /// </summary>
        private ExtendedServiceSettings _settings;
        #region Sql
        /// <summary>
        /// Lists the message box databases. Only the first two columns are read; IsMasterMsgBox is
        /// selected but not used by the shown code.
        /// </summary>
        private const string sqlProcRetrieveMsgBox = @"SELECT [DBServerName], [DBName], [IsMasterMsgBox] FROM [BizTalkMgmtDb].[dbo].[adm_MessageBox] WITH(NOLOCK)";
        /// <summary>
        /// Reads the server and catalog of the tracking database. GetDtaDbConnectionStrings keeps
        /// only the last row returned.
        /// </summary>
        private const string sqlProcRetrieveDta = @"SELECT [TrackingDBServerName], [TrackingDBName] FROM [BizTalkMgmtDb].[dbo].[adm_Group] WITH(NOLOCK)";
  
        /// <summary>
        /// Joins each pipeline to its assembly and static tracking data. The column order (id,
        /// name, category, tracking image, application id, version) must match the ordinals read in
        /// GetTrackingForPipelines.
        /// </summary>
        private const string sqlProcTrackingForPiplines = @"SELECT [P].[PipelineID],[P].[Name],[P].[Category],[STI].[imgData] AS [Tracking] ,[A].[nApplicationID] AS [ApplicationID], [A].[nvcVersion] AS [Version] FROM [BizTalkMgmtDb].[dbo].[bts_pipeline] [P] JOIN [BizTalkMgmtDb].[dbo].[bts_assembly] [A] ON [A].[nID] = [P].[nAssemblyID] JOIN [BizTalkMgmtDb].[dbo].[StaticTrackingInfo] STI ON [P].PipelineID = [STi].uidServiceId";
        /// <summary>
        /// Same as the query above but limited to pipelines whose name starts with the default
        /// pipelines prefix. Inner joins drop pipelines that have no StaticTrackingInfo row.
        /// </summary>
        private const string sqlProcTrackingForDefaultPipelines = @"SELECT [P].[PipelineID],[P].[Name],[P].[Category],[STI].[imgData] AS [Tracking] ,[A].[nApplicationID] AS [ApplicationID], [A].[nvcVersion] AS [Version] FROM [BizTalkMgmtDb].[dbo].[bts_pipeline] [P] JOIN [BizTalkMgmtDb].[dbo].[bts_assembly] [A] ON [A].[nID] = [P].[nAssemblyID] JOIN [BizTalkMgmtDb].[dbo].[StaticTrackingInfo] STI ON [P].PipelineID = [STi].uidServiceId WHERE [P].[Name] LIKE 'Microsoft.BizTalk.DefaultPipelines.%'";
        #endregion
        /// <summary>
        /// Each pair below stays 0 when its configuration section is missing. Since the checks
        /// compare with "greater than", 0 means any single finding already counts as an error.
        /// </summary>
        private int _orphanedInstancesWarningThreshold = 0 ;
        private int _orphanedInstancesErrorThreshold = 0 ;
        private int _messagesWithNegativeRefCountWarningThreshold = 0 ;
        private int _messagesWithNegativeRefCountErrorThreshold = 0 ;
        private int _messagesWithoutRefCountWarningThreshold = 0 ;
        private int _messagesWithoutRefCountErrorThreshold = 0 ;


        /// <summary>
        /// Throws InvalidCastException if the passed settings are not ExtendedServiceSettings,
        /// because the cast is a direct one.
        /// </summary>
        public HealthCheckHelper(ref IServiceSettings settings) : base(ref settings, "HealthCheckHelper")
        {
            this._settings = (ExtendedServiceSettings)settings;
            // Each section is null-checked on its own, so a missing section keeps just that
            // check's thresholds at 0 while the others are still read.
            if (_settings.HealthCheckConfiguration != null)
            {
                if (_settings.HealthCheckConfiguration.OrphanedInstances != null)
                {
                    _orphanedInstancesWarningThreshold = _settings.HealthCheckConfiguration.OrphanedInstances.WarningThreshold;
                    _orphanedInstancesErrorThreshold = _settings.HealthCheckConfiguration.OrphanedInstances.ErrorThreshold;
                }
                if (_settings.HealthCheckConfiguration.MessagesWithNegativeRefCount != null)
                {
                    _messagesWithNegativeRefCountWarningThreshold = _settings.HealthCheckConfiguration.MessagesWithNegativeRefCount.WarningThreshold;
                    _messagesWithNegativeRefCountErrorThreshold = _settings.HealthCheckConfiguration.MessagesWithNegativeRefCount.ErrorThreshold;
                }
                if (_settings.HealthCheckConfiguration.MessagesWithoutRefCount != null)
                {
                    _messagesWithoutRefCountWarningThreshold = _settings.HealthCheckConfiguration.MessagesWithoutRefCount.WarningThreshold;
                    _messagesWithoutRefCountErrorThreshold = _settings.HealthCheckConfiguration.MessagesWithoutRefCount.ErrorThreshold;
                }
            }
        }
        /// <summary>
        /// Do Health Check
        /// </summary>
        public List<Resource> DoHealthCheck()
        {
            // Builds one Resource per check in a fixed order: orphaned instances, negative ref
            // counts, missing ref counts, default pipeline tracking, then suspended instances.
            // Each check catches its own errors, so one failing database does not stop the rest.
            this.LogDebug("DoHealthCheck");
            List<Resource> allResources = new List<Resource>();
            allResources.Add(GetResourceOrphanedInstances());
            allResources.Add(GetResourceMessagesWithNegativeRefCount());
            allResources.Add(GetResourceMessagesWithoutRefCount());
            allResources.Add(GetResourceTrackingForDefaultPipelines());
            allResources.Add(GetResourceSuspendedInstances());
            return allResources;
        }

        private Resource GetResourceSuspendedInstances()
        {
            // Runs no query and always reports Ok.
            return new Resource()
            {
                Name = "Suspended Instances",
                StatusCode = ResourceStatusCode.Ok,
                CategoryId = BizTalkCategories.HealthCheck
            };
        }
        /// <summary>
        /// Get Connection Strings to retrieve message waiting to be delivered by the send port and checking for message consistency in the Database.
        /// THere can be more than one BizTalkMsgBoxDb databases
        /// </summary>
        private List<SqlConnectionStringBuilder> GetMsgBoxDbConnectionStrings()
        {
            List<SqlConnectionStringBuilder> listOfMsgBoxConnectionStrings = new List<SqlConnectionStringBuilder>();
            // The builder is used only to read the catalog name of the configured connection.
            SqlConnectionStringBuilder connWindows = new SqlConnectionStringBuilder();
            connWindows.ConnectionString = _settings.ConnectionString;
            string dbName = connWindows.InitialCatalog;  //Normally will be BizTalkMgmtDb

            using (SqlConnection managementConnection = new SqlConnection(_settings.ConnectionString))
            {
                managementConnection.Open();

                // Swaps the hard-coded catalog name for the configured one, so a management
                // database under another name still works. Example: with catalog "MgmtProd" the
                // query reads from [MgmtProd].[dbo].[adm_MessageBox].
                var command = new SqlCommand(sqlProcRetrieveMsgBox.Replace(@"BizTalkMgmtDb", dbName), managementConnection);

                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // Starts from the full configured connection string so credentials and
                            // other options carry over, then points it at the server and catalog
                            // from this row.
                            SqlConnectionStringBuilder connectionPerMsgBox = new SqlConnectionStringBuilder();
                            connectionPerMsgBox.ConnectionString = _settings.ConnectionString;
                            connectionPerMsgBox.DataSource = reader.GetString(0);
                            connectionPerMsgBox.InitialCatalog = reader.GetString(1);
                            listOfMsgBoxConnectionStrings.Add(connectionPerMsgBox);
                        }
                    }
                    else
                    {
                        // No rows is not an exception: the error is logged and an empty list is
                        // returned, so callers loop zero times and count 0.
                        this.LogError("No BizTalkMsgBoxDb found");
                    }
                    reader.Close();
                }
            }
            return listOfMsgBoxConnectionStrings;
        }

        /// <summary>
        /// Get Connection String for BizTalkDTADb database
        /// </summary>
        private SqlConnectionStringBuilder GetDtaDbConnectionStrings()
        {
            // One builder is reused for every row, so with several rows the last row's server and
            // catalog win.
            SqlConnectionStringBuilder connectionPerMsgBox = new SqlConnectionStringBuilder();
            SqlConnectionStringBuilder connWindows = new SqlConnectionStringBuilder();
            connWindows.ConnectionString = _settings.ConnectionString;
            string dbName = connWindows.InitialCatalog;   //Normally will be BizTalkMgmtDb

            using (SqlConnection managementConnection = new SqlConnection(_settings.ConnectionString))
            {
                managementConnection.Open();

                var command = new SqlCommand(sqlProcRetrieveDta.Replace(@"BizTalkMgmtDb", dbName), managementConnection);

                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            connectionPerMsgBox.ConnectionString = _settings.ConnectionString;
                            connectionPerMsgBox.DataSource = reader.GetString(0);
                            connectionPerMsgBox.InitialCatalog = reader.GetString(1);
                        }
                    }
                    else
                    {
                        // With no rows, the builder is returned as it was created, with no
                        // connection string copied into it.
                        this.LogError("No BizTalkDTADb found");
                    }
                    reader.Close();
                }
            }
            return connectionPerMsgBox;
        }

        private List<BizTalkPipelineTracking> GetTrackingForPipelines(string sqlQuery)
        {
            SqlConnectionStringBuilder connWindows = new SqlConnectionStringBuilder();
            connWindows.ConnectionString = _settings.ConnectionString;
            string dbName = connWindows.InitialCatalog;  //Normally will be BizTalkMgmtDb
            var pipelineTracking = new List<BizTalkPipelineTracking>();
            using (SqlConnection managementConnection = new SqlConnection(_settings.ConnectionString))
            {
                managementConnection.Open();

                // Uses the same catalog-name swap as the message box lookup, so either pipeline
                // query works against a renamed management database.
                var command = new SqlCommand(sqlQuery.Replace(@"BizTalkMgmtDb", dbName), managementConnection);

                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // Reads the tracking image in chunks. It stays null when the column is
                            // DBNull.
                            byte[] img = GetBytes(reader, 3);


                            pipelineTracking.Add(new BizTalkPipelineTracking()
                            {
                                Id = reader.GetGuid(0),
                                Name = reader.GetString(1),
                                Category = reader.GetInt16(2),
                                Tracking = img,
                                ApplicationId = reader.GetInt32(4),
                                Version = reader.GetString(5),
                            });
                        }
                    }
                    else
                    {
                        // An empty result is only logged. The caller gets an empty list, which
                        // GetResourceTrackingForDefaultPipelines treats as Ok.
                        this.LogError("No Tracking for pipelines found");
                    }
                    reader.Close();
                }
            }
            return pipelineTracking;
        }
        /// <summary>
        /// Public entry that returns tracking for all pipelines, not only the default ones.
        /// </summary>
        public List<BizTalkPipelineTracking> GetTrackingForPipelines()
        {
            return GetTrackingForPipelines(sqlProcTrackingForPiplines);
        }
        private byte[] GetBytes(SqlDataReader reader, int ordinal)
        {
            byte[] buffer = null;

            if (!reader.IsDBNull(ordinal))
            {
                // Passing a null buffer makes SqlDataReader.GetBytes return the total length of
                // the field without copying anything.
                long size = reader.GetBytes(ordinal, 0, null, 0, 0);  //Get the size of the array first 
                buffer = new byte[size];
                int bufferSize = 1024;
                long bytesRead = 0;
                int curPos = 0;

                // Copies in 1024-byte chunks at increasing offsets. Example: size 2500 reads 1024
                // at 0, 1024 at 1024, then 452 at 2048, and stops once bytesRead reaches 2500.
                while (bytesRead < size)
                {
                    bytesRead += reader.GetBytes(ordinal, curPos, buffer, curPos, (int)Math.Min(bufferSize, size - curPos));
                    curPos += bufferSize;
                }
            }
            return buffer;
        }
        private Resource GetResourceMessagesWithoutRefCount()
        {
            String logText = string.Empty;
            Int32 result = 0;
            ResourceStatusCode status = ResourceStatusCode.Ok;
            Resource resource;


            try
            {
                // The message box lookup is inside the try as well, so a management database
                // failure gives Unavailable like a failed count.
                List<SqlConnectionStringBuilder> listOfMsgBoxConnectionStrings = GetMsgBoxDbConnectionStrings();
                foreach (var builder in listOfMsgBoxConnectionStrings)
                {
                    // Adds the count from every message box database into one total, which is then
                    // checked against the thresholds.
                    result += CountSqlQuery("MsgBox_ViewCountofMessagesWithoutRefCount", builder.ConnectionString);
                }
            }
            catch (Exception ex)
            {
                // On failure the status becomes Unavailable. Any partial sum from databases
                // already counted still goes through the threshold check below, which can
                // overwrite Unavailable and its text.
                this.LogError("HealthCheck (Messages without ref count) Exception: ", ex);
                logText = string.Format("Failed to get {0} Error: {1}", "Messages without ref count", ex.Message);
                status = ResourceStatusCode.Unavailable;
            }
            // The error threshold is checked first and both checks are strict. Example: warning 2
            // and error 5 give Ok for 2, Warning for 3 and Error for 6.
            if (result > _messagesWithoutRefCountErrorThreshold)
            {
                logText = string.Format("{0} {1}", "Messages without ref count", "exists");
                status = ResourceStatusCode.Error;
            }
            else if (result > _messagesWithoutRefCountWarningThreshold)
            {
                logText = string.Format("{0} {1}", "Messages without ref count", "exists");
                status = ResourceStatusCode.Warning;
            }
            resource = new Resource()
            {
                CategoryId = BizTalkCategories.HealthCheck,
                ApplicationId = 0,
                Description = "",
                Name = "Messages without ref count",
                StatusCode = status,
                LogText = logText
            };
            return resource;
        }

        private Resource GetResourceMessagesWithNegativeRefCount()
        {
            String logText = string.Empty;
            Int32 result = 0;
            ResourceStatusCode status = ResourceStatusCode.Ok;
            Resource resource;

            try
            {
                // The database lookup sits inside the try, so a management query failure also
                // gives Unavailable.
                List<SqlConnectionStringBuilder> listOfMsgBoxConnectionStrings = GetMsgBoxDbConnectionStrings();
                foreach (var builder in listOfMsgBoxConnectionStrings)
                {
                    result += CountSqlQuery("MsgBox_ViewCountofMessagesWithNegativeRefCount", builder.ConnectionString);
                }
            }
            catch (Exception ex)
            {
                this.LogError("HealthCheck (Messages with negative ref count) Exception: ", ex);
                logText = string.Format("Failed to get {0} Error: {1}", "Messages with negative ref count", ex.Message);
                status = ResourceStatusCode.Unavailable;
            }
            // Same rule as the other count checks. With both thresholds at 0, any count of 1 or
            // more is reported as Error.
            if (result > _messagesWithNegativeRefCountErrorThreshold)
            {
                logText = string.Format("{0} {1}", "Messages with negative ref count", "exists");
                status = ResourceStatusCode.Error;
            }
            else if (result > _messagesWithNegativeRefCountWarningThreshold)
            {
                logText = string.Format("{0} {1}", "Messages with negative ref count", "exists");
                status = ResourceStatusCode.Warning;
            }
            resource = new Resource()
            {
                CategoryId = BizTalkCategories.HealthCheck,
                ApplicationId = 0,
                Description = "",
                Name = "Messages with negative ref count",
                StatusCode = status,
                LogText = logText
            };
            return resource;
        }
        private Resource GetResourceOrphanedInstances()
        {
            String logText = string.Empty;
            Int32 result = 0;
            ResourceStatusCode status = ResourceStatusCode.Ok;
            Resource resource;
            try
            {
                IEnumerable<Guid> orphanedInstances = GetOrphanedInstances();
                // Count() runs the deferred Except from GetOrphanedInstances. A thrown query error
                // is caught below and the result stays 0.
                result = orphanedInstances.Count();
            }
            catch (Exception ex)
            {
                this.LogError("HealthCheck (Orphaned Instances) Exception: ", ex);
                logText = string.Format("Failed to get Orphaned Instances Error: {0}", ex.Message);
                status = ResourceStatusCode.Unavailable;
            }
            // Because result stays 0 after an exception, Unavailable survives unless a threshold
            // is negative.
            if (result > _orphanedInstancesErrorThreshold)
            {
                logText = "Orphaned DTA Service Instances exists";
                status = ResourceStatusCode.Error;
            }
            else if (result > _orphanedInstancesWarningThreshold)
            {
                logText = "Orphaned DTA Service Instances exists";
                status = ResourceStatusCode.Warning;
            }
            resource = new Resource()
            {
                CategoryId = BizTalkCategories.HealthCheck,
                ApplicationId = 0,
                Description = "",
                Name = "Orphaned DTA Service Instances",
                StatusCode = status,
                LogText = logText
            };
            return resource;
        }
        private Resource GetResourceTrackingForDefaultPipelines()
        {
            String logText = string.Empty;
            var pipelineTracking = new List<BizTalkPipelineTracking>();
            ResourceStatusCode status = ResourceStatusCode.Ok;
            Resource resource;
            try
            {
                // An exception leaves the list empty, so the loop below does nothing and
                // Unavailable is kept.
                pipelineTracking = GetTrackingForPipelines(sqlProcTrackingForDefaultPipelines);

            }
            catch (Exception ex)
            {
                this.LogError("HealthCheck (Tracking For Default Pipelines) Exception: ", ex);
                logText = string.Format("Failed to get Tracking For Default Pipelines Error: {0}", ex.Message);
                status = ResourceStatusCode.Unavailable;
            }
            foreach (var tracking in pipelineTracking)
            {
                // A pipeline fails if either of the two tracking flags on the model is false. The
                // first failing pipeline sets Error and stops the loop, so the message does not
                // name which pipeline failed.
                if (!tracking.TrackEvents_PortStartAndEndEvents || !tracking.TrackEvents_MessageSendAndReceiveEvents)
                {
                    logText = string.Format("Tracking is not enabled for the Default Pipelines");
                    status = ResourceStatusCode.Error;
                    break;
                }
            }
            resource = new Resource()
            {
                CategoryId = BizTalkCategories.HealthCheck,
                ApplicationId = 0,
                Description = "Check that tracking is enabled for Microsoft.BizTalk.DefaultPipelines",
                Name = "Tracking for Default Pipelines",
                StatusCode = status,
                LogText = logText
            };
            return resource;
        }
        private Int32 CountSqlQuery(string sqlFileName, string connectionString)
        {
            Int32 result = 0;

            // The SQL text comes from an embedded resource named after sqlFileName, not from disk.
            string sql = GetSqlCommandFromFile(sqlFileName);
            using (SqlConnection managementConnection = new SqlConnection(connectionString))
            {
                managementConnection.Open();

                var command = new SqlCommand(sql, managementConnection);

                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        // Only the last row's first column is kept. A query that returns no rows
                        // yields 0, and a column that is not an Int32 makes GetInt32 throw.
                        while (reader.Read())
                        {
                            result = reader.GetInt32(0);
                        }
                    }
                }
            }
            return result;
        }
        private List<Guid> QuerySqlQuery(string sqlFileName, string connectionString)
        {
            var listOfGuids = new List<Guid>();


            string sql = GetSqlCommandFromFile(sqlFileName);
            using (SqlConnection managementConnection = new SqlConnection(connectionString))
            {
                managementConnection.Open();

                var command = new SqlCommand(sql, managementConnection);

                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // The first column of each row must be a uniqueidentifier. Duplicate
                            // ids are all kept here.
                            listOfGuids.Add(reader.GetGuid(0));
                        }
                    }
                }
            }
            return listOfGuids;
        }
        private void ExecuteSqlQuery(string sqlFileName, string connectionString)
        {
            try
            {
                string sql = GetSqlCommandFromFile(sqlFileName);
                using (SqlConnection managementConnection = new SqlConnection(connectionString))
                {
                    managementConnection.Open();

                    var command = new SqlCommand(sql, managementConnection);

                    // ExecuteReader runs the statement for its side effects. The empty block only
                    // makes sure the reader is disposed before the connection closes.
                    using (var reader = command.ExecuteReader())
                    {

                    }
                }
            }
            catch (Exception)
            {

                // Rethrows unchanged, so callers see the original exception and stack.
                throw;
            }
        }

        /// <summary>
        /// Get Number Of Orphaned Instances
        /// </summary>
        public int GetNumberOfOrphanedInstances()
        {
            Int32 result = 0;
            // Any failure in the lookup or the queries is logged and 0 is returned, so callers
            // cannot tell 0 from a failure.
            try
            {
                IEnumerable<Guid> orphanedInstances = GetOrphanedInstances();
                result = orphanedInstances.Count();
            }
            catch (Exception ex)
            {
                this.LogError("HealthCheck (Orphaned Instances) Exception: ", ex);
            }
            return result;
        }

        /// <summary>
        /// Get Orphaned Instances
        /// </summary>
        private IEnumerable<Guid> GetOrphanedInstances()
        {
            // Takes every service instance listed in the tracking database and removes those still
            // present in any message box database; what is left counts as orphaned.
            SqlConnectionStringBuilder connecionString = GetDtaDbConnectionStrings();
            //  Load all the DTA instances 
            List<Guid> allServiceInstaces = QuerySqlQuery("Dta_OrphanedServiceInstances", connecionString.ConnectionString); ;
            //  Get MsgBoxDb connection strings
            List<SqlConnectionStringBuilder> listOfMsgBoxConnectionStrings = GetMsgBoxDbConnectionStrings();
            List<Guid> instanceInMsgBoxDb = new List<Guid>();

            //  Connect to Each MsgBoxDb
            foreach (var connectionStringbuilder in listOfMsgBoxConnectionStrings)
            {
                // Ids from all message box databases are pooled into one list before the
                // subtraction.
                instanceInMsgBoxDb.AddRange(QuerySqlQuery("MsgBox_OrphanedServiceInstances", connectionStringbuilder.ConnectionString));
            }
            // Perform subtraction to get Orphan instances
            IEnumerable<Guid> orphanedInstances = allServiceInstaces.Except(instanceInMsgBoxDb);
            return orphanedInstances;
        }
        /// <summary>
        /// Get Number Of Messages Without RefCount
        /// </summary>
        public int GetNumberOfMessagesWithoutRefCount()
        {
            Int32 result = 0;
            // The lookup sits outside the try, so a management database failure propagates to the
            // caller without being logged, while failures in the count queries are logged and
            // swallowed.
            List<SqlConnectionStringBuilder> listOfMsgBoxConnectionStrings = GetMsgBoxDbConnectionStrings();
            try
            {
                foreach (var builder in listOfMsgBoxConnectionStrings)
                {
                    // A failure partway through stops the loop and returns the sum gathered so
                    // far.
                    result += CountSqlQuery("MsgBox_ViewCountofMessagesWithoutRefCount", builder.ConnectionString);
                }
            }
            catch (Exception ex)
            {
                this.LogError("HealthCheck (Messages without ref count) Exception: ", ex);
            }
            return result;
        }
        /// <summary>
        /// Get Number Of Messages With Negative RefCount
        /// </summary>
        public int GetNumberOfMessagesWithNegativeRefCount()
        {
            Int32 result = 0;
            // As in the method above, the lookup errors propagate and only the per-database count
            // errors are swallowed.
            List<SqlConnectionStringBuilder> listOfMsgBoxConnectionStrings = GetMsgBoxDbConnectionStrings();
            try
            {
                foreach (var builder in listOfMsgBoxConnectionStrings)
                {
                    result += CountSqlQuery("MsgBox_ViewCountofMessagesWithNegativeRefCount", builder.ConnectionString);
                }
            }
            catch (Exception ex)
            {
                this.LogError("HealthCheck (Messages with negative ref count) Exception: ", ex);
            }
            return result;
        }
        /// <summary>
        /// Remove Orphaned Instances
        /// </summary>
        public Int32 RemoveOrphanedInstances()
        {
            Int32 result = 0;
            try
            {
                // The tracking connection is looked up again here, separately from the lookup
                // inside GetOrphanedInstances.
                SqlConnectionStringBuilder connecionString = GetDtaDbConnectionStrings();
                IEnumerable<Guid> orphanedInstances = GetOrphanedInstances();
                // Count() and the foreach below each run the lazy Except again. Both work on lists
                // already loaded, so they see the same ids.
                if (orphanedInstances.Count() > 0)
                {
                    using (SqlConnection dtaConnection = new SqlConnection(connecionString.ConnectionString))
                    {
                        dtaConnection.Open();
                        string sqlQuery = GetSqlCommandFromFile("Dta_OrphanedServiceInstancesCleanup");
                        // TryParse sets rowsAffected to 0 when the scalar is not a number, so such
                        // a row adds nothing to the total.
                        Int32 rowsAffected = 0; //Rows affected will be outputted by the Dta_OrphanedServiceInstancesCleanup with the rows affected removing extra tables
                        foreach (Guid uidServiceInstanceId in orphanedInstances)
                        {
                            // Runs the cleanup script once per orphaned id over one open
                            // connection, binding the id to @uidServiceInstanceId.
                            SqlCommand cmd = new SqlCommand(sqlQuery, dtaConnection);
                            cmd.Parameters.AddWithValue("@uidServiceInstanceId", uidServiceInstanceId);
                            Int32.TryParse(cmd.ExecuteScalar().ToString(), out rowsAffected);
                            // The total adds up whatever each script run reports, not the number
                            // of ids processed.
                            result += rowsAffected;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                this.LogError("HealthCheck (Remove Orphaned Instances)", ex);
                // Logs and rethrows, so a failure partway leaves earlier ids cleaned up and
                // reports the error to the caller.
                throw;
            }
            return result;
        }
        private static string GetSqlCommandFromFile(string sqlFileName)
        {
            // Builds the resource name from a fixed prefix and the given name. Example:
            // "Dta_OrphanedServiceInstances" becomes
            // "IM.MonitorAgent.BizTalk.Sql.Dta_OrphanedServiceInstances.sql", looked up in the
            // assembly that contains HealthCheckHelper.
            return VALRITO.Libraries.Common.Assemblies.EmbeddedResources
                    .GetString(
                        String.Format("IM.MonitorAgent.BizTalk.Sql.{0}.sql", sqlFileName)
                        , System.Reflection.Assembly.GetAssembly(typeof(HealthCheckHelper)));
        }

        /// <summary>
        /// Repairs the RefCounts for all messages
        /// </summary>
        public Int32 RepairRefCountsForAllMessages()
        {
            Int32 totalRecordsAffected = 0;
            // This lookup is outside the try, so its failure propagates unlogged. The two count
            // methods below do their own lookups.
            List<SqlConnectionStringBuilder> listOfMsgBoxConnectionStrings = GetMsgBoxDbConnectionStrings();
            try
            {
                // The count is taken before the repair and is what gets returned, so it reports
                // how many messages looked broken, not how many rows the rebuild changed. Count
                // errors are swallowed inside those methods and can make this 0, which skips the
                // repair.
                totalRecordsAffected = GetNumberOfMessagesWithoutRefCount() + GetNumberOfMessagesWithNegativeRefCount();
                if (totalRecordsAffected > 0)
                {
                    foreach (var builder in listOfMsgBoxConnectionStrings)
                    {
                        // The rebuild script runs on every message box database, even ones that
                        // had no bad messages.
                        ExecuteSqlQuery("MsgBox_RebuildMessagesRefCount", builder.ConnectionString);
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogError("HealthCheck (Repair ref counts for all messages) Exception: ", ex);
                // Logs and rethrows, so a failure on one database stops the loop and leaves the
                // later databases unrepaired.
                throw;
            }
            return totalRecordsAffected;
        }
    }
}
