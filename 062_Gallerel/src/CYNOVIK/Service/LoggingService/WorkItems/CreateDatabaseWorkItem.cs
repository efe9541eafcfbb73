/*
 * Runs periodically to decide whether to roll over to a new log database and, when it does,
 * deploys one, verifies it and registers it in the Config database. Each Run reads the current
 * Always On availability group and loads the active log database. It then tries three triggers in
 * order: no active database, an age in days at or past a system parameter, and a total file size
 * past a parameter given in GB. Every trigger leads into CreateDatabase, which picks a name and a
 * file location, deploys the dacpac (plus backup, join and seeding steps inside an availability
 * group), verifies the result, grants service roles and saves the new record. The availability
 * group fields are set at the start of Run and read by the later steps of the same run, so those
 * steps depend on Run setting them first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Data.SqlClient;
using System.Threading;
using Newtonsoft.Json;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.SystemParameters;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Sql.DacPackageDeployer;
using CYNOVIK.Libraries.Utils;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.LoggingService.Models;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.Base.SQL;
using VALRITO.Models.Generic.Base.SQL.AvailabilityGroups;
using Gallerel.Service.LoggingService.Exceptions;
using VALRITO.Models.Generic.Base.Windows;
using VALRITO.Libraries.Common.Sql;

namespace CYNOVIK.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Holds the split thresholds, parsed once at construction, and the availability group state,
    /// refreshed on each Run. CriticalErrorExeption is set only when creation fails while the
    /// registry holds no log database at all.
    /// </summary>
    internal class CreateDatabaseWorkItem : IMWorkItem
    {
        #region Fields
        private LogDatabasesManager logDatabasesManager;
        /// <summary>
        /// Age limit in whole days for the active log database, parsed from a system parameter in
        /// the constructor; a new database is created once the age reaches this value.
        /// </summary>
        private int daysToSplitDatabaseOn;
        /// <summary>
        /// Size limit in GB. It is multiplied by 1024 before it is compared with the MB totals of
        /// the size query, so a value of 50 means 51200 MB.
        /// </summary>
        private int sizeToSplitDatabaseOn;
        /// <summary>
        /// Set at the start of every Run from GetAvailabilityGroup. A null group means a standalone
        /// server, and each branch that tests this flag reads the group object, assuming it is
        /// non-null when the flag is true.
        /// </summary>
        private bool _isAlwaysOnHighAvailabilityGroup;
        private AvailabilityGroup _alwaysOnHighAvailabilityGroup;
        /// <summary>
        /// Resolved SqlPackage executable path, filled by UpdateSqlPackagePath in the constructor
        /// and again before each deployment that has no location configuration.
        /// </summary>
        private string sqlPackagePath;
        private MicrosoftSqlServerManager micosoftSqlServerManager;

        /// <summary>
        /// Returns per-database log, data and total file sizes in MB; SQL Server stores size in 8
        /// KB pages, so dividing by 128 gives MB. {0} is a server name placed inside square
        /// brackets as part of a four-part name, so callers double any ] in it. Column index 3 is
        /// total_size_mb.
        /// </summary>
        const string SQLPROCGETDATABASESIZE = "SELECT \r\n          database_name = DB_NAME(database_id)\r\n        , log_size_mb = CAST(SUM(CASE WHEN type_desc = 'LOG' THEN size END) / 128 AS INT)\r\n        , row_size_mb = CAST(SUM(CASE WHEN type_desc = 'ROWS' THEN size END) / 128 AS INT)\r\n        , total_size_mb = CAST(SUM(size) / 128 AS INT)\r\n    FROM [{0}].[master].[sys].[master_files] WITH(NOWAIT)\r\n    WHERE DB_NAME(database_id) = @databaseName\r\n        OR @databaseName IS NULL\r\n    GROUP BY database_id";
        private ExtendedServiceSettings _settings;
        #endregion

        /// <summary>
        /// Exeption used to for shutting down the service if critical error occurs
        /// </summary>
        public Exception CriticalErrorExeption { get; set; }

        /// <summary>
        /// Reads both split thresholds and throws ArgumentException if either is not an integer, so
        /// a misconfigured parameter stops the work item before it ever runs. The SqlPackage path
        /// is also resolved up front.
        /// </summary>
        internal CreateDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = nameof(CreateDatabaseWorkItem);

            _settings = (ExtendedServiceSettings)settings;

            var daysToSplitDatabaseOnString = systemParameterManager.GetByKey(SystemParameterKeys.DaysToSplitDatabaseOn).Value;
            var sizeToSplitDatabaseOnString = systemParameterManager.GetByKey(SystemParameterKeys.SizeToSplitDatabaseOn).Value;
            UpdateSqlPackagePath(SequentialGuid.NewSequentialGuid());

            if (!int.TryParse(daysToSplitDatabaseOnString, out daysToSplitDatabaseOn))
            {
                throw new ArgumentException("DaysToSplitDatabaseOn is not a valid int");
            }

            if (!int.TryParse(sizeToSplitDatabaseOnString, out sizeToSplitDatabaseOn))
            {
                throw new ArgumentException("SizeToSplitDatabaseOn is not a valid int");
            }

            // Both managers use the service connection string from settings, the same one
            // CreateDatabase reads for the data source.
            logDatabasesManager = new LogDatabasesManager(_settings.ConnectionString, this.CurrentUser);
            micosoftSqlServerManager = new MicrosoftSqlServerManager(_settings.ConnectionString);
        }

        /// <summary>
        /// Audits the batch start, then tries the triggers in order and returns after the first one
        /// that creates a database, so one run creates at most one database. Exceptions end up in
        /// the outer catch, which logs and audits BatchFailed instead of letting them leave the
        /// run.
        /// </summary>
        protected override void Run()
        {
            LogAuditHelper logAuditHelper = new LogAuditHelper("Logging Service", "Create Database Worker", null);
            logAuditHelper.StartTimer();

            string logText = string.Empty;

            try
            {
                logText = "Checking if new Log database should be created";
                LogInformation(logText);
                auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.BatchStarted, LogAuditLevel.information));

                // Refreshed on each run, so a failover or a change of replicas is picked up before
                // any deployment decision.
                this._alwaysOnHighAvailabilityGroup = micosoftSqlServerManager.GetAvailabilityGroup();
                _isAlwaysOnHighAvailabilityGroup = this._alwaysOnHighAvailabilityGroup != null;

                // Get one that is active i.e. no end date
                var logTable = logDatabasesManager.SelectActiveLogDatabase();

                // No active row means either that no log database exists yet or that all of them
                // have end dates. Creation is tried, and the run stops here whatever the outcome.
                if (logTable == null)
                {
                    try
                    {
                        CreateIfNoActiveLogDatabase(logAuditHelper, out logTable);
                    }
                    catch (Exception ex)
                    {
                        // The failure is exposed through CriticalErrorExeption only when the
                        // registry holds no log database at all. A failed rollover while older
                        // databases exist is simply rethrown and logged by the outer catch.
                        if (logDatabasesManager.CountAll() == 0)
                        {
                            CriticalErrorExeption = ex;
                        }

                        throw;
                    }

                    return; // Wait for same run to exceed since the first database might not be created
                }

                // A recorded host of localhost is replaced by the data source of the service
                // connection string as the server to deploy on. logTable.Server itself is still
                // passed on as the linked server value for the new record.
                var databaseServer = (ServerInstance)logTable.Server;
                if (string.Compare(databaseServer.GetHost(), "localhost", true) == 0)
                {
                    var builder = new SqlConnectionStringBuilder(_settings.ConnectionString);

                    databaseServer = (ServerInstance)builder.DataSource;
                }

                // If global time limit reached
                if (this.CreateIfTimeExeded(logAuditHelper, logTable, (string)databaseServer, out int dateDiff))
                {
                    // The age check runs before the size check, so when both thresholds are met
                    // the audit log gives the age as the reason.
                    return;
                }

                // If size split is gt then current -> create
                if (this.CreateIfSizeExeded(logAuditHelper, logTable, (string)databaseServer, out string readSize))
                {
                    return;
                }

                // Reached only when neither trigger fired. Both thresholds are reported in the
                // units the checks use: the size limit multiplied to MB, and days.
                logText = string.Format("No new Log database will be created. None of the requirements matched, current size {0} MB and {1} days has passed since the start of the database. The split on system parameters is set to {2} MB and {3} days", readSize, dateDiff, sizeToSplitDatabaseOn * 1024, daysToSplitDatabaseOn);
                LogInformation(logText);
                auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.BatchSuccess, LogAuditLevel.information));
            }
            catch (Exception ex)
            {
                // Only the top-level message goes into the audit text; the full exception object
                // goes to LogError.
                logText = string.Format("An error occurred while checking/creating Log database, exception: '{0}'", ex.Message);

                LogError(logText, ex);
                auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.BatchFailed, LogAuditLevel.error));
            }
        }

        /// <summary>
        /// Will create if size is exceded
        /// </summary>
        /// <param name="logAuditHelper"></param>
        /// <param name="logTable"></param>
        /// <param name="serverToDeployDbOn"></param>
        /// <param name="readSize"></param>
        /// <returns></returns>
        private bool CreateIfSizeExeded(LogAuditHelper logAuditHelper, LogDatabase logTable, string serverToDeployDbOn, out string readSize)
        {
            // Queries file sizes through the service connection, reading master_files of the
            // server named in the log database record, or of the primary replica inside an
            // availability group. That name must therefore be resolvable from the connection's
            // server as a four-part name prefix.
            string log = string.Empty;
            readSize = string.Empty;
            bool createDatabese = false;
            using (var sqlConnection = new SqlConnection(_settings.ConnectionString))
            {
                sqlConnection.Open();
                var readFrom = logTable.Server;
                if (_isAlwaysOnHighAvailabilityGroup)
                {
                    // Inside an availability group the size is read from whichever replica is
                    // primary at the moment of the check.
                    readFrom = _alwaysOnHighAvailabilityGroup.GetPrimaryReplica().ServerName;
                }

                // Closing brackets are doubled so that a server name containing ] stays inside the
                // bracketed identifier. A null database name is sent as an empty string, which
                // matches no database instead of selecting all of them through the IS NULL branch.
                var sqlCommandGetDatabaseSize = new SqlCommand(string.Format(SQLPROCGETDATABASESIZE, readFrom?.Replace("]", "]]")), sqlConnection);
                sqlCommandGetDatabaseSize.Parameters.AddWithValue("@databaseName", logTable.Database ?? string.Empty);
                var reader = sqlCommandGetDatabaseSize.ExecuteReader();

                // Grouping by database_id gives one row for a name match; if several rows came
                // back, the last one would decide. No rows leave readSize empty and the result
                // false. Example: a total of 52000 MB against a limit of 50 GB gives 52000 >
                // 51200, so a database is created.
                while (reader.Read())
                {
                    // 3 is suming the 2
                    readSize = reader[3].ToString();
                    // 3 is suming the 2
                    if (int.Parse(reader[3].ToString()) > sizeToSplitDatabaseOn * 1024)
                    {
                        createDatabese = true;
                    }
                    else
                    {
                        createDatabese = false;
                    }
                }
            }

            if (createDatabese)
            {
                log = string.Format("A new Log database will be created. The size of current database is {0} MB and higher than system parameter {1} MB", readSize, sizeToSplitDatabaseOn * 1024);
                LogInformation(log);
                auditManager.Save(logAuditHelper.CreateLog(log, LogAuditStatus.BatchInProgress, LogAuditLevel.information));

                // The new database goes on the resolved server, while the old record's server
                // value is reused as the linked server stored on the new row.
                CreateDatabase((ServerInstance)serverToDeployDbOn, (ServerInstance)logTable.Server, logAuditHelper);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Will create if time is exceded
        /// </summary>
        /// <param name="logAuditHelper"></param>
        /// <param name="logDatabase"></param>
        /// <param name="serverToDeployDbOn"></param>
        /// <param name="dateDiff"></param>
        /// <returns></returns>
        private bool CreateIfTimeExeded(LogAuditHelper logAuditHelper, LogDatabase logDatabase, string serverToDeployDbOn, out int dateDiff)
        {
            string log = string.Empty;

            var dateToday = DateTime.UtcNow;
            var databaseCreatedDate = logDatabase.StartDate;

            // TimeSpan.Days truncates, so a database started 9 days and 23 hours ago counts as 9.
            // StartDate is compared with UtcNow. Creation also requires that
            // SelectLogDatabasesInInterval returns no database other than this one for the window
            // from now to one day ahead, which stops a second database from being created for a
            // window that already has one.
            dateDiff = dateToday.Subtract(databaseCreatedDate).Days;

            // Only execute this check if no other database is marked as create today, else we create a possible to many databases
            if (dateDiff >= daysToSplitDatabaseOn && logDatabasesManager.SelectLogDatabasesInInterval(dateToday, dateToday.AddDays(1), true).Where(db => db.LogDatabaseId != logDatabase.LogDatabaseId).ToList().Count == 0)
            {
                log = string.Format("A new Log database will be created. The reason is the number of days elapsed since last created {0} is greater than the number of days to split on is set to {1}", dateDiff, daysToSplitDatabaseOn);

                LogInformation(log);
                auditManager.Save(logAuditHelper.CreateLog(log, LogAuditStatus.BatchInProgress, LogAuditLevel.information));

                CreateDatabase((ServerInstance)serverToDeployDbOn, (ServerInstance)logDatabase.Server, logAuditHelper);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Will create if no database is active, i.e. in use
        /// </summary>
        /// <param name="logAuditHelper"></param>
        /// <param name="logTable"></param>
        private void CreateIfNoActiveLogDatabase(LogAuditHelper logAuditHelper, out LogDatabase logTable)
        {
            // Either creates the very first log database or, when records exist but none is
            // active, continues the chain from the record with the latest end date.
            string log = string.Empty;

            log = "A new Log database will be created, due to there is no active database this case should only occurs on first run (but could occur if an user modify or added an end date on active database)";

            LogInformation(log);
            auditManager.Save(logAuditHelper.CreateLog(log, LogAuditStatus.BatchStarted, LogAuditLevel.warning));

            // OrderByDescending puts the latest EndDate first. Null comes back only when the
            // registry is empty, and that case triggers first-database setup.
            logTable = logDatabasesManager.GetAll().OrderByDescending(lt => lt.EndDate).FirstOrDefault();

            if (logTable == null)
            {
                var builder = new SqlConnectionStringBuilder(_settings.ConnectionString);
                // Sets the linked server value stored for the first database. It is plain
                // localhost for a default instance and localhost\instance for a named one; for
                // example, a data source of HOST\INST gives localhost\INST. Inside an availability
                // group it is the real server name without its port.
                var linkedServerName = (ServerInstance)"localhost";
                var serverName = (ServerInstance)builder.DataSource;

                if (this._isAlwaysOnHighAvailabilityGroup)
                {
                    linkedServerName = ((ServerInstance)serverName.ToStringWithoutPortConfig());
                }
                else if (serverName.HasInstance())
                {
                    linkedServerName = (ServerInstance)string.Format("localhost\\{0}", serverName.GetInstance());
                }

                LogDebug(string.Format("Settings for new none active database, linked server: '{0}', connection string: {1}", linkedServerName, builder.DataSource));

                // The first database's start is back-dated to the start of the day seven days
                // earlier, in local time. firstDatabase suppresses the early creation notice.
                CreateDatabase((ServerInstance)builder.DataSource, linkedServerName, logAuditHelper, ((DateTime)DateTime.Now.AddDays(-7)).StartOf(DateTimes.Unit.Day), true);
                return;
            }

            var databaseServer = (ServerInstance)logTable.Server;
            if (string.Compare(databaseServer.GetHost(), "localhost", true) == 0)
            {
                var builder = new SqlConnectionStringBuilder(_settings.ConnectionString);

                databaseServer = (ServerInstance)builder.DataSource;
            }

            // The new database starts at the previous database's end date, which CreateDatabase
            // takes to the hour.
            CreateDatabase(databaseServer, (ServerInstance)logTable.Server, logAuditHelper, logTable.EndDate);
        }

        /// <summary>
        /// Creates, verifies and registers one log database. databaseServer is where it is
        /// deployed; linkedServer is the server value written to the new record. Any failure is
        /// logged as fatal, audited and rethrown. The record and the advanced location order are
        /// saved only after verification succeeds.
        /// </summary>
        public void CreateDatabase(ServerInstance databaseServer, ServerInstance linkedServer, LogAuditHelper logAuditHelper, DateTime? startTime = null, bool firstDatabase = false)
        {
            // When user explicitly create a database then request could take a long time, so we should notify for working instead.
            if (!firstDatabase)
            {
                auditManager.Save(
                    $"Gallerel Logging Service: Creating new Gallerel Log database on server '{databaseServer}'",
                    LogAuditLevel.information);
            }

            // The dacpac is looked up next to the entry assembly, under the file name taken from
            // settings.
            var dacPacPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), _settings.LogDatabaseDacPacFileName);
            // Deploy one & get new database name
            var log = string.Empty;
            var databaseName = string.Empty;
            try
            {
                var serviceUsers = new string[] { };
                // Service users and access roles are semicolon-separated parameters. A null value
                // leaves the array empty, which later skips all grants.
                string servicesUserParameter = systemParameterManager.GetByKey(SystemParameterKeys.ImLogServiceUsers).Value;
                if (servicesUserParameter != null)
                {
                    serviceUsers = servicesUserParameter.Split(new[] { ';' });
                }

                var accessRoles = new string[] { };
                string accessRolesParameter = systemParameterManager.GetByKey(SystemParameterKeys.ImLogAccessRoles).Value;
                if (accessRolesParameter != null)
                {
                    accessRoles = accessRolesParameter.Split(new[] { ';' });
                }

                // The name is chosen before deployment. It is checked against the registry and
                // against the target server, so a name already used on the server outside the
                // registry is skipped too.
                databaseName = CreateNewDatabaseName((string)databaseServer);
                var databaseLocationsSystemParameter = systemParameterManager.GetByKey(SystemParameterKeys.ImLogLocations);
                DatabaseConfiguration dbConfig = null;
                DatabaseLocations databaseLocations = null;
                // ImLogLocations holds JSON with location configurations and the Order last
                // deployed, and selection cycles through them by Order. Example: with orders 1, 2,
                // 3 and last 2, the next pick is 3. With last 3 nothing is higher, so the lowest
                // order below it, 1, is picked. A single configuration is always used. Without
                // usable JSON dbConfig stays null, and Deploy falls back to plain SqlPackage.
                if (!string.IsNullOrWhiteSpace(databaseLocationsSystemParameter.Value))
                {
                    databaseLocations = JsonConvert.DeserializeObject<DatabaseLocations>(databaseLocationsSystemParameter.Value);
                    if (databaseLocations != null && databaseLocations.Configurations != null && databaseLocations.Configurations.Count > 0)
                    {
                        var nowOrderToDeploy = databaseLocations.LastOrderDeployed;
                        //if we have Configurations to deploy
                        if (databaseLocations.Configurations.Count > 1)
                        {
                            List<DatabaseConfiguration> dlcAbove = databaseLocations.Configurations.Where(dl => dl.Order > databaseLocations.LastOrderDeployed).ToList();
                            if (dlcAbove.Count > 0)
                            {
                                nowOrderToDeploy = dlcAbove.Min(dl => dl.Order);
                                dbConfig = dlcAbove.First(df => df.Order == nowOrderToDeploy);
                            }
                            else
                            {
                                //This should default to the first item in list if there is no lower order value
                                List<DatabaseConfiguration> dlcBelow = databaseLocations.Configurations.Where(dl => dl.Order < databaseLocations.LastOrderDeployed).ToList();
                                if (dlcBelow.Count > 0)
                                {
                                    nowOrderToDeploy = dlcBelow.Min(dl => dl.Order);
                                    dbConfig = dlcBelow.First(df => df.Order == nowOrderToDeploy);
                                }
                                else
                                {
                                    // Reached when every configuration has the same Order as the
                                    // last one deployed. The first configuration is used, and the
                                    // stored order stays unchanged.
                                    dbConfig = databaseLocations.Configurations.First();
                                }
                            }
                        }
                        else
                        {
                            dbConfig = databaseLocations.Configurations.Single();
                        }

                        // This changes the order only in memory; it is written back to the system
                        // parameter after the new database has been verified and saved.
                        databaseLocations.LastOrderDeployed = nowOrderToDeploy;
                    }
                }

                // Availability group path: deploy on the current primary, then switch to the full
                // recovery model and take a full backup, which SQL Server requires before a
                // database can join a group. The database is then added on the primary.
                if (this._isAlwaysOnHighAvailabilityGroup)
                {
                    var availabilityGroupBackupPath = systemParameterManager.GetByKey(SystemParameterKeys.AvailabilityGroupBackupPath).Value;
                    var primaryReplica = (ServerInstance)this._alwaysOnHighAvailabilityGroup.GetPrimaryReplica().ServerName;
                    this.Deploy((string)primaryReplica, databaseName, dacPacPath, dbConfig, logAuditHelper);
                    new LogDatabases(_settings.ConnectionString, this.CurrentUser).SetRecoveryFull(new LogDatabase() { Server = (string)primaryReplica, Database = databaseName }, logAuditHelper.CorrelationId);
                    var fullDatabaseBackupName = this.micosoftSqlServerManager.AvailabilityGroupBackupDatabaseOnPrimary(this._alwaysOnHighAvailabilityGroup, databaseName, availabilityGroupBackupPath);
                    this.micosoftSqlServerManager.AvailabilityGroupAddDatabaseOnPrimary(this._alwaysOnHighAvailabilityGroup, databaseName);
                    // Secondaries with manual seeding do not receive the database automatically,
                    // so after a 2.5 second pause the backup is restored on them and they join.
                    // With automatic seeding on every secondary these two steps are skipped.
                    if (this._alwaysOnHighAvailabilityGroup.GetSecondaryReplicas().Any(r => r.SeedingMode == SeedingMode.SEEDING_MODE_MANUAL))
                    {
                        System.Threading.Thread.Sleep(2500);
                        this.micosoftSqlServerManager.AvailabilityGroupBackupRestoreDatabaseOnSecondary(this._alwaysOnHighAvailabilityGroup, databaseName, availabilityGroupBackupPath, fullDatabaseBackupName);
                        this.micosoftSqlServerManager.AvailabilityGroupAddDatabaseOnSecondary(this._alwaysOnHighAvailabilityGroup, databaseName);
                    }

                    // Runs in both seeding modes, once the join steps above have finished.
                    this.micosoftSqlServerManager.RegisterDacpacOnAllReplicas(this._alwaysOnHighAvailabilityGroup, databaseName);
                }
                else
                {
                    Deploy((string)databaseServer, databaseName, dacPacPath, dbConfig, logAuditHelper);
                }

                // is same server
                var databaseConnectionStringBuilder = new SqlConnectionStringBuilder(_settings.ConnectionString);
                // IsRemoteServer is false when the linked server host is localhost or ".", or,
                // inside a group, when the deploy server equals the connection string's data
                // source. Every other case is marked remote.
                var isRemoteServer = true;
                if (Strings.Compare(linkedServer.GetHost(), "localhost", true) || Strings.Compare(linkedServer.GetHost(), ".", true))
                {
                    isRemoteServer = false;
                }
                else if (this._isAlwaysOnHighAvailabilityGroup && Strings.Compare((string)databaseServer, databaseConnectionStringBuilder.DataSource, true))
                {
                    isRemoteServer = false;
                }

                var logDatabase = new LogDatabase
                {
                    Server = (string)linkedServer,
                    IsRemoteServer = isRemoteServer,
                    IsReadOnly = false,
                    Database = databaseName,
                    Description = string.Empty
                };

                LogDebug($"New: '{logDatabase.DatabaseOnServerToString()}'");

                // Without an explicit start, ten minutes are added before StartOf takes the start
                // of the hour. So a database created at 13:55 UTC gets 14:00, and one created at
                // 13:20 UTC gets 13:00.
                if (!startTime.HasValue)
                {
                    var compensationMinutes = ((DateTime)DateTime.UtcNow.AddMinutes(10)).StartOf(DateTimes.Unit.Hour);
                    logDatabase.StartDate = compensationMinutes;
                }
                else
                {
                    // An explicit start, either the previous end date or the back-dated first
                    // start, is also taken to the start of its hour.
                    logDatabase.StartDate = ((DateTime)startTime).StartOf(DateTimes.Unit.Hour);
                }

                var grantLogMessage = string.Empty;

                // VerifyCreatedDatabase returns true or throws. A database that fails the check is
                // therefore never granted access, registered or counted in the location order, and
                // the exception goes to the catch below.
                if (VerifyCreatedDatabase(logDatabase))
                {
                    // Try to grant IM access on database
                    if (serviceUsers.Count() > 0 && accessRoles.Count() > 0)
                    {
                        // Each non-blank user is paired with each non-blank role, and the current
                        // user is skipped as the creator and owner. A failed grant is audited as
                        // fatal but stops neither the loop nor the registration.
                        foreach (var serviceUser in serviceUsers)
                        {
                            if (!string.IsNullOrWhiteSpace(serviceUser))
                            {
                                // If not is same user as the one created database
                                if (!Strings.Compare(serviceUser, this.CurrentUser))
                                {
                                    foreach (var accessRole in accessRoles)
                                    {
                                        if (!string.IsNullOrWhiteSpace(accessRole))
                                        {
                                            try
                                            {
                                                logDatabasesManager.GrantServicesAccess(logDatabase, serviceUser, accessRole, logAuditHelper.CorrelationId);
                                                LogDebug($"Granted {accessRole} to {serviceUser} access for database {logDatabase.Database}");
                                            }
                                            catch (Exception ex)
                                            {
                                                grantLogMessage = $"Failed to grant {accessRole} access to {serviceUser} for database {logDatabase.Database}";
                                                auditManager.Save(logAuditHelper.CreateLog(grantLogMessage, LogAuditStatus.BatchInProgress, LogAuditLevel.fatal));
                                                LogError(grantLogMessage, ex);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    grantLogMessage = $"Skip granting user {serviceUser} access for database {logDatabase.Database}, since the user created the database and will become owner";
                                    auditManager.Save(logAuditHelper.CreateLog(grantLogMessage, LogAuditStatus.BatchInProgress, LogAuditLevel.information));
                                    LogInformation(grantLogMessage);
                                }
                            }
                        }
                    }

                    // Saving the record is what lets later runs find this as a log database. It
                    // comes after the grants, so a failed grant never blocks it.
                    logDatabasesManager.Save(logDatabase, logAuditHelper.CorrelationId);

                    if (databaseLocations != null)
                    {
                        // Persists the advanced LastOrderDeployed, so the next new database uses
                        // the next location.
                        databaseLocationsSystemParameter.Value = Newtonsoft.Json.JsonConvert.SerializeObject(databaseLocations);
                        systemParameterManager.Save(databaseLocationsSystemParameter, logAuditHelper.CorrelationId);
                    }

                    log = string.Format("Finished creating new Gallerel Log database '{0}' on server '{1}'", databaseName, databaseServer);

                    LogInformation(log);
                    auditManager.Save(logAuditHelper.CreateLog(log, LogAuditStatus.BatchSuccess, LogAuditLevel.information));
                }
            }
            catch (Exception ex)
            {
                var exceptionMessage = $"Exception: '{ex.Message}'";
                var innerException = ex.InnerException;
                while (innerException != null)
                {
                    exceptionMessage = $"{exceptionMessage}, InnerException: '{innerException.Message}'";
                    innerException = innerException.InnerException;
                }

                // databaseName is still empty here if the failure came before a name was chosen.
                var exceptionLog = $"Error creating new Gallerel Log database '{databaseName}' on server '{databaseServer}'";

                LogFatal(exceptionLog, ex);
                auditManager.Save(logAuditHelper.CreateLog(exceptionLog, LogAuditStatus.BatchFailed, LogAuditLevel.fatal));

                // Rethrown so that callers see the failure: Run audits it, and the no-active path
                // also decides whether to set CriticalErrorExeption.
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the database is both available and consistent; otherwise it
        /// throws LogDatabaseException carrying the record. Inside a group, availability is checked
        /// with IsAvailable, and outside with IsAvailableOnCreate. An exception from that check is
        /// logged and counts as unavailable. Consistency is checked only for an available database,
        /// and its exceptions propagate.
        /// </summary>
        private bool VerifyCreatedDatabase(LogDatabase logDatabase)
        {
            bool availableDb = false;
            bool consistentDb = false;
            if (this._isAlwaysOnHighAvailabilityGroup)
            {
                var primaryReplica = this._alwaysOnHighAvailabilityGroup.GetPrimaryReplica();

                try
                {
                    availableDb = logDatabasesManager.IsAvailable(logDatabase);
                }
                catch (Exception ex)
                {
                    LogError("Check database: '" + logDatabase.Database + "' on primary replica : '" + logDatabase.Server + "' faild", ex);
                }

                if (availableDb)
                {
                    consistentDb = logDatabasesManager.IsConsistent(logDatabase);
                }

                // The debug line names the primary replica, while the error line above names the
                // server stored in the record.
                LogDebug($"Check database: '{logDatabase.Database}' on primary replica : '{primaryReplica.ServerName}', IsAvailable: {availableDb}, IsConsistent: {consistentDb}");
            }
            else
            {
                try
                {
                    availableDb = logDatabasesManager.IsAvailableOnCreate(logDatabase);
                }
                catch (Exception ex)
                {
                    LogError("Check database: '" + logDatabase.Database + "' on server : '" + logDatabase.Server + "' faild", ex);
                }

                if (availableDb)
                {
                    consistentDb = logDatabasesManager.IsConsistent(logDatabase);
                }
            }

            if (availableDb && consistentDb)
            {
                return true;
            }

            throw new LogDatabaseException($"The newly created database could not be used and was therefore NOT added to the Config database, {logDatabase.DatabaseOnServerToString()}, IsAvailable: {availableDb}, IsConsistent: {consistentDb}") { LogDatabase = logDatabase };
        }

        /// <summary>
        /// Deploys the dacpac as newDatabaseName on server and judges success by searching the
        /// returned text. Both marker phrases must appear; otherwise LogDatabaseException is
        /// thrown.
        /// </summary>
        public void Deploy(string server, string newDatabaseName, string dacPacPath, DatabaseConfiguration dc, LogAuditHelper logAuditHelper)
        {
            string result;

            // Progress is echoed to the console only when the process runs interactively.
            if (Environment.UserInteractive)
            {
                var displayServerName = server == "." ? "localhost" : server;

                Console.WriteLine("");
                Console.WriteLine("Start deploy of new Gallerel Log database: '" + newDatabaseName + "' on server: '" + displayServerName + "'");
            }

            // With a location configuration the dedicated deployer is used. Without one, the
            // SqlPackage path is resolved again and the custom path variables are passed as the
            // literal text null.
            if (dc != null)
            {
                result = new IMLogDeployer().DeployWithSqlPackage(newDatabaseName, server, dacPacPath, dc);
            }
            else
            {
                UpdateSqlPackagePath(logAuditHelper.CorrelationId);
                result = IMDatabase.DeployWithSqlPackage(sqlPackagePath, newDatabaseName, server, dacPacPath, string.Concat("/Properties:PopulateFilesOnFileGroups=False /v:CustomPathData=", "\"null\"", " /v:CustomPathImagedata=", "\"null\"", " /v:CustomPathIndex=", "\"null\""), (DomainUser)null, (SecureString)null);
            }

            if (Environment.UserInteractive)
            {
                Console.WriteLine(result);
                Console.WriteLine("");
            }

            // Both phrases are required; output containing only one of them counts as a failure.
            if (result.Contains("Updating database (Complete)") && result.Contains("Successfully published database"))
            {
                LogInformation($"Created database\r\n{result}");
            }
            else
            {
                LogFatal($"Failed to create database\r\n{result}");

                var msgError = "*** Could not deploy package.";

                // When the marker is present, the error message keeps only the text after it.
                var offsetError = result.IndexOf(msgError) + msgError.Length;
                var output = result;
                if (offsetError < result.Length)
                {
                    output = result.Substring(offsetError);
                }

                throw new LogDatabaseException("Failed to create created database, and was therefore NOT added to the Config database, Log database: '" + newDatabaseName + "' on server: '" + server + "'\r\nError:" + output);
            }
        }

        /// <summary>
        /// Takes the executable path from a system parameter. When it is empty or the file is
        /// missing, it searches with FindSqlPackage and saves a changed result back to the
        /// parameter. A path that is still missing after that is only logged, not thrown.
        /// </summary>
        private void UpdateSqlPackagePath(Guid correlationId)
        {
            var sqlPackageSystemParameter = systemParameterManager.GetByKey(SystemParameterKeys.SqlPackageExecutable);

            //Get sqlpackage
            sqlPackagePath = sqlPackageSystemParameter.Value;
            if (string.IsNullOrEmpty(sqlPackagePath) || !File.Exists(sqlPackagePath))
            {
                var format = sqlPackagePath;

                sqlPackagePath = IMDatabase.FindSqlPackage(".");
                if (sqlPackagePath != format)
                {
                    sqlPackageSystemParameter.Value = sqlPackagePath;
                    systemParameterManager.Save(sqlPackageSystemParameter, SequentialGuid.NewSequentialGuid());
                }
            }

            if (string.IsNullOrWhiteSpace(sqlPackagePath) || !File.Exists(sqlPackagePath))
            {
                LogError("SystemParameter 'SqlPackageExecutable' is either empty or the file cannot be found!");
            }
        }

        /// <summary>
        /// Builds the name from the LogDatabaseName parameter, using the UTC date: {year} becomes
        /// four digits, and {month} and {day} become two digits each.
        /// </summary>
        private string CreateNewDatabaseName(string server)
        {
            var date = DateTime.UtcNow;

            var existingDatabases = logDatabasesManager.GetAll().Select(lt => lt.Database).ToList();
            var preDatabaseName = systemParameterManager.GetByKey(SystemParameterKeys.LogDatabaseName).Value;

            if (preDatabaseName.IndexOf("{year}", StringComparison.Ordinal) >= 0)
            {
                preDatabaseName = preDatabaseName.Replace("{year}", date.Year.ToString("d4"));
            }

            if (preDatabaseName.IndexOf("{month}", StringComparison.Ordinal) >= 0)
            {
                preDatabaseName = preDatabaseName.Replace("{month}", date.Month.ToString("d2"));
            }

            if (preDatabaseName.IndexOf("{day}", StringComparison.Ordinal) >= 0)
            {
                preDatabaseName = preDatabaseName.Replace("{day}", date.Day.ToString("d2"));
            }

            var databaseName = preDatabaseName;
            // Find uniq name
            var counter = 1;
            // A numeric suffix keeps the name unique against both the registry and the server.
            // Example: if the pattern yields LogDb and both LogDb and LogDb_1 already exist, the
            // loop returns LogDb_2. Each iteration opens a new server connection.
            while (existingDatabases.Any(lt => lt == databaseName) || DatabaseExists(server, databaseName))
            {
                databaseName = preDatabaseName + "_" + counter;
                counter++;
            }

            return databaseName;
        }

        /// <summary>
        /// Opens its own connection to master on server with Windows authentication, independent of
        /// the service connection string, so the process account needs a login on that server.
        /// </summary>
        private static bool DatabaseExists(string server, string databaseName)
        {
            var dbCount = 0;

            using (var connection = new SqlConnection($"Server={server};Database=master;Trusted_Connection=True;"))
            {
                connection.Open();

                using (var command = new SqlCommand("SELECT COUNT(1) FROM sys.databases WHERE name = @name", connection))
                {
                    command.Parameters.AddWithValue("@name", databaseName);
                    // A result that does not parse leaves dbCount at 0, which is reported as not
                    // existing.
                    int.TryParse(command.ExecuteScalar().ToString(), out dbCount);
                }

                connection.Close();
            }

            return dbCount >= 1;
        }
    }
}
