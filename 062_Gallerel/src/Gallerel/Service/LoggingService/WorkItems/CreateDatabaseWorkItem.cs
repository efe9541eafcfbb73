/*
 * Decides on each run whether a new log database is needed, and creates one when it is. Run loads
 * the active log database record. If there is none, it creates one that follows the latest record,
 * or a first one on the connection string's server. Otherwise it checks the database's age first
 * and then its size against system parameters, and either check can call CreateDatabase.
 * CreateDatabase picks a name and a deploy location, then deploys a dacpac through SqlPackage,
 * with extra replica steps when the server is in an availability group. It then verifies the
 * database, grants roles and saves the new record. The availability group fields are set at the
 * start of every Run and are read by the size check, CreateDatabase and VerifyCreatedDatabase.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using VALRITO.Libraries.Common;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Common.Sql;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Models.Generic.Base.SQL;
using VALRITO.Models.Generic.Base.SQL.AvailabilityGroups;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.SystemParameters;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Plugins;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils;
using CYNOVIK.Libraries.Utils.Helpers;
using log4net;
using Newtonsoft.Json;
using Gallerel.Service.LoggingService.Exceptions;
using Gallerel.Service.LoggingService.Models;
using IMDatabase = CYNOVIK.Libraries.Utils.IMDatabase;

namespace Gallerel.Service.LoggingService.WorkItems
{
    /// <summary>
	/// WorkItem to create new Gallerel Log database.
    /// </summary>
	/// <seealso cref="IM.Libraries.Service.Contracts.IMWorkItem" />
    internal class CreateDatabaseWorkItem : IMWorkItem
    {
	    #region Declarations
        /// <summary>
        /// The log
        /// </summary>
		private static readonly ILog _log = LogManager.GetLogger("CreateDatabaseWorkItem");
        /// <summary>
        /// Created in the constructor from the configuration connection string and the current
        /// user. It reads, counts and saves the log database records that every decision in this
        /// work item is based on.
        /// </summary>
        private LogDatabasesManager logDatabasesManager;
        /// <summary>
        /// The days to split database on
        /// </summary>
        private int daysToSplitDatabaseOn;
        /// <summary>
        /// The size to split database on
        /// </summary>
        private int sizeToSplitDatabaseOn;
        /// <summary>
        /// Set at the start of each Run, and true exactly when _alwaysOnHighAvailabilityGroup was
        /// found. Later steps branch on it.
        /// </summary>
        private bool _isAlwaysOnHighAvailabilityGroup;
        /// <summary>
        /// Null when the configuration server is not part of an availability group. Otherwise its
        /// primary replica is used for size checks and deployment.
        /// </summary>
        private AvailabilityGroup _alwaysOnHighAvailabilityGroup;
        /// <summary>
        /// The .Net Framework 'SqlPackage.exe' path with file name
        /// </summary>
        private string sqlPackagePath;
        /// <summary>
        /// The micosoft SQL server manager
        /// </summary>
        private MicrosoftSqlServerManager micosoftSqlServerManager;
        /// <summary>
        /// Deployed when the LogDatabaseRecovery system parameter is anything other than "FULL";
        /// see GetDacPackPath.
        /// </summary>
        private const string GallerelLogDatabaseDacPacFileName = "Gallerel.LogDatabase.dacpac";
        /// <summary>
        /// Deployed when the LogDatabaseRecovery system parameter is "FULL".
        /// </summary>
        private const string GallerelLogDatabaseFullDacPacFileName = "Gallerel.LogDatabase.Full.dacpac";

        /// <summary>
        /// The dac pack path
        /// </summary>
        private string dacPackPath;
        private const string SQLPROCGETDATABASESIZE = @"SELECT 
          database_name = DB_NAME(database_id)
        , log_size_mb = CAST(SUM(CASE WHEN type_desc = 'LOG' THEN size END) / 128 AS INT)
        , row_size_mb = CAST(SUM(CASE WHEN type_desc = 'ROWS' THEN size END) / 128 AS INT)
        , total_size_mb = CAST(SUM(size) / 128 AS INT)
    FROM [{0}].[master].[sys].[master_files] WITH(NOWAIT)
    WHERE DB_NAME(database_id) = @databaseName
        OR @databaseName IS NULL
    GROUP BY database_id";
        /// <summary>
        /// The settings
        /// </summary>
        private ExtendedServiceSettings _settings;
        #endregion

        /// <summary>
        /// Represents an exception when a workitem tries to run, but can CriticalError int unavailable
        /// </summary>
        /// <value>The critical error exeption.</value>
        public Exception CriticalErrorExeption { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateDatabaseWorkItem"/> class.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="settings">The settings.</param>
        /// <exception cref="System.ArgumentException">DaysToSplitDatabaseOn is not a valid int
        /// or
        /// SizeToSplitDatabaseOn is not a valid int</exception>
        /// <exception cref="System.ArgumentException">DaysToSplitDatabaseOn is not a valid int</exception>
        internal CreateDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            // The name under which this work item is identified.
            this.WorkItemName = "CreateDatabaseWorkItem";
            // The settings passed in must be ExtendedServiceSettings, otherwise this cast throws
            // and the work item is never built.
            _settings = (ExtendedServiceSettings)settings;
            // Both split values are stored as text and are parsed to int further down.
            var daysToSplitValue = systemParameterManager.GetByKey(SystemParameterKeys.DaysToSplitDatabaseOn).Value;
            var sizeToSplitValue = systemParameterManager.GetByKey(SystemParameterKeys.SizeToSplitDatabaseOn).Value;

            // The recovery value only decides which dacpac file is used, and this is resolved once
            // per instance.
            var recoveryValue = systemParameterManager.GetByKey(SystemParameterKeys.LogDatabaseRecovery).Value;
            // GetDacPackPath throws if the file is missing, so construction fails before any
            // database work can start.
            this.dacPackPath = GetDacPackPath(recoveryValue);

            // Resolves SqlPackage once at startup. Deploy resolves it again before each plain
            // deployment.
            this.UpdateSqlPackagePath(SequentialGuid.NewSequentialGuid());


            // For example, a value of "30" gives 30 days. A non-numeric value aborts construction.
            // These checks run after the dacpac and SqlPackage lookups above.
            if (!Int32.TryParse(daysToSplitValue, out this.daysToSplitDatabaseOn))
                throw new ArgumentException("DaysToSplitDatabaseOn is not a valid int");

            // This value is in GB: the size check compares against sizeToSplitDatabaseOn * 1024
            // MB, so 50 becomes 51200 MB.
            if (!Int32.TryParse(sizeToSplitValue, out this.sizeToSplitDatabaseOn))
                throw new ArgumentException("SizeToSplitDatabaseOn is not a valid int");

            // Shares the configuration database connection with the SQL Server manager below.
            this.logDatabasesManager = new LogDatabasesManager(_settings.ConnectionString, this.CurrentUser);

            // Used on each run to find the availability group and to run the backup, restore and
            // join steps for replicas.
            micosoftSqlServerManager = new MicrosoftSqlServerManager(_settings.ConnectionString);

        }

        /// <summary>
        /// Starts the specific WorkItem
        /// </summary>
        protected override void Run()
        {

            // The helper's CorrelationId ties together every audit entry and save made during this
            // run.
            var logAuditHelper = new LogAuditHelper("Logging Service", "Create Database Worker");
            logAuditHelper.StartTimer();

            string Message = string.Empty;
            try
            {
                Message = "Checking if new Log database should be created";
                _log.Info(Message);
                // Audited with status Started so that later entries of this run can be matched to
                // it.
                this.auditManager.Save(logAuditHelper.CreateLog(Message, LogAuditStatus.Started, LogAuditLevel.Informative));

                // Looked up again on every run, so changes to group membership take effect at the
                // next check.
                _alwaysOnHighAvailabilityGroup = micosoftSqlServerManager.GetAvailabilityGroup();
                _isAlwaysOnHighAvailabilityGroup = _alwaysOnHighAvailabilityGroup != null;

                // A null result means no record is currently active, which covers the very first
                // run.
                var currentLogtable = this.logDatabasesManager.SelectActiveLogDatabase();

                if (currentLogtable == null)
                {
                    // If creation fails, the exception is only kept as critical when there are no
                    // log database records at all. It is then rethrown into the outer catch, which
                    // logs and audits it, so Run itself does not throw.
                    try
                    {
                        this.CreateIfNoActiveLogDatabase(logAuditHelper, out currentLogtable);
                    }
                    catch (Exception criticalErrorException)
                    {
                        if (this.logDatabasesManager.CountAll(string.Empty) == 0)
                            this.CriticalErrorExeption = criticalErrorException;

                        throw;
                    }
                    // After creating a database because none was active, the age and size checks
                    // are skipped until the next run.
                    return;
                }

                // A stored server of "localhost" is local to the configuration server. For
                // deploying, it is replaced by the connection string's data source, while the
                // stored value is still passed on as the linked server.
                ServerInstance serverToDeployDbOn = currentLogtable.Server;
                if (String.Compare(serverToDeployDbOn.GetHost(), "localhost", true) == 0)
                {
                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_settings.ConnectionString);
                    serverToDeployDbOn = builder.DataSource;
                }

                // Age is checked before size, and each check returns true after creating a
                // database, so at most one database is created per run.
                int dateDiff;
                if (CreateIfTimeExeded(logAuditHelper, currentLogtable, serverToDeployDbOn, out dateDiff))
                    return;

                // readSize stays empty when the size query returns no rows, so the message below
                // then shows an empty size.
                string readSize;
                if (CreateIfSizeExeded(logAuditHelper, currentLogtable, serverToDeployDbOn, out readSize))
                    return;

                // Visa en informationstext med hur mycket plats de används hittills
                Message = $"No need for a new Log Database. None of the split-conditions are met, the current size is {readSize} MB. {dateDiff} days has passed since the start of the database. The System Parameters for a split condition are set to {sizeToSplitDatabaseOn * 1024} MB / {daysToSplitDatabaseOn} days";
                // Reached only when neither split condition was met, and reported as an
                // information event.
                _log.Info(Message);
                this.auditManager.Save(logAuditHelper.CreateLog(Message, LogAuditStatus.InformationEvent));
            }
            catch (Exception ex)
            {
                // Every failure of the run ends here and is logged and audited, not rethrown.
                Message = $"An error occurred while checking/creating the Log database, exception: '{ex.Message}'";

                _log.Error(Message, ex);

                this.auditManager.Save(logAuditHelper.CreateLog(Message, LogAuditStatus.Error, LogAuditLevel.Error));
            }
        }

        /// <summary>
        /// Creates if size exeded.
        /// </summary>
        /// <param name="logAuditHelper">The log audit helper.</param>
        /// <param name="logTable">The log table.</param>
        /// <param name="serverToDeployDbOn">The server to deploy database on.</param>
        /// <param name="readSize">Size of the read.</param>
        /// <returns><c>true</c> if size exceeded, <c>false</c> otherwise.</returns>
        private bool CreateIfSizeExeded(LogAuditHelper logAuditHelper, LogDatabase logTable, string serverToDeployDbOn, out string readSize)
        {
            // needNewDatabase stays false unless a row is read whose total size is over the limit.
            var message = string.Empty;
            readSize = string.Empty;
            bool needNewDatabase = false;

            // The query runs on the configuration server and reaches the log database's server
            // through the four-part name in SQLPROCGETDATABASESIZE.
            using (SqlConnection connection = new SqlConnection(_settings.ConnectionString))
            {
                connection.Open();

                var serverName = logTable.Server;
                // In an availability group, the primary replica's name is used instead of the
                // stored server.
                if (_isAlwaysOnHighAvailabilityGroup)
                    serverName = _alwaysOnHighAvailabilityGroup.GetPrimaryReplica().ServerName;

                // Doubling "]" keeps the server name as a single bracketed identifier, and a null
                // server becomes an empty name.
                SqlCommand command = new SqlCommand(String.Format(SQLPROCGETDATABASESIZE, (serverName ?? string.Empty).Replace("]", "]]")), connection);
                // A null database name is passed as an empty string, not NULL, so the "IS NULL"
                // branch of the query does not apply and no row matches.
                command.Parameters.AddWithValue("@databaseName", logTable.Database ?? string.Empty);
                SqlDataReader reader = command.ExecuteReader();
                // One row comes back per matching database_id, and the last row read decides the
                // result.
                while (reader.Read())
                {
                    readSize = reader[3].ToString();

                    // For example, with sizeToSplitDatabaseOn = 50 the limit is 51200 MB. A total
                    // of 52000 MB triggers a new database, while exactly 51200 does not.
                    if (int.Parse(reader[3].ToString()) > sizeToSplitDatabaseOn * 1024)
                        needNewDatabase = true;
                    else
                        needNewDatabase = false;
                }
            }

            if (needNewDatabase)
            {
                message = $"A new Log database will be created. The reason is that the size of the current database is {readSize} MB is higher than the system parameter sizeToSplitDatabaseOn: {sizeToSplitDatabaseOn * 1024} MB.";

                _log.Info(message);
                this.auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.InProgress, LogAuditLevel.Informative));

                // No start time is passed, so the new database starts at the day boundary computed
                // in CreateDatabase.
                this.CreateDatabase(serverToDeployDbOn, logTable.Server, logAuditHelper);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates if time exceeded.
        /// </summary>
        /// <param name="logAuditHelper">The log audit helper.</param>
        /// <param name="logDatabase">The log database.</param>
        /// <param name="serverToDeployDbOn">The server to deploy database on.</param>
        /// <param name="dateDiff">The date diff.</param>
        /// <returns><c>true</c> if time exceeded, <c>false</c> otherwise.</returns>
        private bool CreateIfTimeExeded(LogAuditHelper logAuditHelper, LogDatabase logDatabase, string serverToDeployDbOn, out int dateDiff)
        {
            string message = string.Empty;

            // Age is measured in UTC, so StartDate is compared as a UTC value.
            var now = DateTime.UtcNow;

            List<LogDatabase> nextLog = null;

            var startDate = logDatabase.StartDate;
            // TimeSpan.Days counts whole days only, dropping any part day. For example, 30 days
            // and 13 hours gives 30, which triggers a split when the parameter is 30.
            dateDiff = now.Subtract(startDate).Days;
            if (dateDiff >= daysToSplitDatabaseOn)
            {
                // Any other record returned for the interval from now to one day later is treated
                // as a successor that already exists. In that case no further database is created,
                // even though the current one is past its age limit.
                nextLog = this.logDatabasesManager.SelectLogDatabasesInInterval(now, now.AddDays(1), true).Where(db => db.LogDatabaseId != logDatabase.LogDatabaseId).ToList();

                // Creation happens only when no such successor was found.
                if (nextLog.Count == 0)
                {
                    // x antal dagar har gått sedan logtabellen skapades.
                    message = $"A new Log database will be created. The reason is that the number of days elapsed since creation {dateDiff}, is greater than the number of days to split. The latter is set to {daysToSplitDatabaseOn}";

                    _log.Info(message);
                    this.auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.InProgress, LogAuditLevel.Informative));

                    // The same deploy target and linked server are used as in the size check. No
                    // start time is given.
                    this.CreateDatabase(serverToDeployDbOn, logDatabase.Server, logAuditHelper);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The 1:st database created, so it is activated immediatly.
        /// </summary>
        /// <param name="logAuditHelper">The log audit helper.</param>
        /// <param name="logTable">The log table.</param>
        private void CreateIfNoActiveLogDatabase(LogAuditHelper logAuditHelper, out LogDatabase logTable)
        {
            string message = string.Empty;

            // inget datum finns, vilket antagligen beror på första körningen.
            message = @"A new Log database will be created. The reason is that there is no active database. This case should only occurs on the first run (but it could also occur if a user modified, or added an end date to what was the active Log database)";
            _log.Info(message);
            this.auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Started, LogAuditLevel.Warning));

            // The record with the latest EndDate is followed, so the new database starts where
            // that one ends.
            logTable = logDatabasesManager.GetAll().OrderByDescending(lt => lt.EndDate).FirstOrDefault();
            // No records exist at all, so this is the first log database and it is placed on the
            // connection string's server.
            if (logTable == null)
            {
                SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder(_settings.ConnectionString);
                // The linked server name stored in the record defaults to "localhost". In a group
                // it is the configured data source without its port. For a named instance it is
                // "localhost\" plus the instance, so "db01\LOGS" becomes "localhost\LOGS".
                ServerInstance databaseServer = "localhost";
                var configInstance = (ServerInstance)connBuilder.DataSource;

                if (_isAlwaysOnHighAvailabilityGroup)
                    databaseServer = configInstance.ToStringWithoutPortConfig(); // it sets the modifiedstring so it need to be re-set
                else if (configInstance.HasInstance())
                    databaseServer = "localhost\\" + configInstance.GetInstance();

                // The connection string data source is the deploy target, and databaseServer is
                // only the name stored for later access.
                _log.Debug($"Settings for the new none active Log database, linked server: '{databaseServer}', connection string: {connBuilder.DataSource}");

                // The start date is the start of the week that contains the day seven days back,
                // so it lies at least seven days in the past. firstDatabase = true skips the extra
                // "Creating" audit entry.
                CreateDatabase((ServerInstance)connBuilder.DataSource, databaseServer, logAuditHelper, DateTimes.StartOf(DateTime.Now.AddDays(-7), DateTimes.Unit.Week), true);
            }
            else
            {
                // Same localhost substitution as in Run, applied to the record being followed.
                ServerInstance serverToDeployDbOn = logTable.Server;
                if (String.Compare(serverToDeployDbOn.GetHost(), "localhost", true) == 0)
                {
                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_settings.ConnectionString);
                    serverToDeployDbOn = builder.DataSource;
                }

                // The previous EndDate becomes the new start time, which CreateDatabase cuts down
                // to the start of its day.
                this.CreateDatabase(serverToDeployDbOn, logTable.Server, logAuditHelper, logTable.EndDate);
            }
        }

        /// <summary>
        /// Gets the dac pack path.
        /// </summary>
        /// <param name="logDatabaseRecoveryValue">The log database recovery value.</param>
        /// <returns>System.String.</returns>
        /// <exception cref="System.ArgumentException"></exception>
        private static string GetDacPackPath(string logDatabaseRecoveryValue)
        {
            // The dacpac files are looked up next to the entry assembly.
            var path = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

            string filePath;
            // "FULL" selects the full-recovery package. Any other value selects the plain package.
            if (Strings.Compare("FULL", logDatabaseRecoveryValue))
                filePath = Path.Combine(path, GallerelLogDatabaseFullDacPacFileName);
            else
                filePath = Path.Combine(path, GallerelLogDatabaseDacPacFileName);

            // A missing package stops the work item when it is built, before any run.
            if (!File.Exists(filePath))
                throw new ArgumentException($"Cannot find the .dacpac file to create the Log database. FilePath: '{filePath}'.");
            // The path is absolute, and CreateDatabase relies on that.
            return filePath;
        }

        /// <summary>
        /// Creates the database.
        /// </summary>
        /// <param name="databaseServer">The database server.</param>
        /// <param name="linkedServer">The linked server.</param>
        /// <param name="logAuditHelper">The log audit helper.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="firstDatabase">if set to <c>true</c> [first database].</param>
        /// <exception cref="System.Exception"></exception>
        public void CreateDatabase(ServerInstance databaseServer, ServerInstance linkedServer, LogAuditHelper logAuditHelper, DateTime? startTime = null, bool firstDatabase = false)
        {
            // The first-database call leaves this out because CreateIfNoActiveLogDatabase has
            // already audited the reason.
            if (!firstDatabase)
                auditManager.Save($"Gallerel Logging Service: Creating a new Gallerel Log database on server '{databaseServer}'", LogAuditLevel.Informative);

            // Path.Combine returns its second argument unchanged when that argument is rooted, so
            // this path is dacPackPath itself.
            var dacPackPathFilePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), this.dacPackPath);

            string newDatabaseName = string.Empty;
            try
            {
                // Both lists default to empty arrays, so a missing parameter value means no access
                // is granted.
                string[] imServiceUsers = new string[] { };
                var imLogServiceUsers = systemParameterManager.GetByKey(SystemParameterKeys.ImLogServiceUsers).Value;
                if (imLogServiceUsers != null)
                {
                    // For example, "svcA;svcB;" gives "svcA", "svcB" and "". Blank entries are
                    // skipped when access is granted.
                    imServiceUsers = imLogServiceUsers.Split(';');
                }

                string[] imLogAccessRoles = new string[] { };
                var dbLogAccessRoles = systemParameterManager.GetByKey(SystemParameterKeys.ImLogAccessRoles).Value;
                if (dbLogAccessRoles != null)
                {
                    imLogAccessRoles = dbLogAccessRoles.Split(';');
                }

                // Chosen before deployment and checked against both the stored records and the
                // target server; see CreateNewDatabaseName.
                newDatabaseName = CreateNewDatabaseName(databaseServer);

                // This parameter holds JSON with deploy locations and the Order of the last one
                // used. An empty value leaves configurationToDeploy null, so Deploy uses plain
                // SqlPackage.
                var dataPath = this.systemParameterManager.GetByKey(SystemParameterKeys.ImLogLocations);
                DatabaseConfiguration configurationToDeploy = null;
                DatabaseLocations databaseLocations = null;
                if (!String.IsNullOrWhiteSpace(dataPath.Value))
                {
                    databaseLocations = JsonConvert.DeserializeObject<CYNOVIK.Libraries.Model.Config.SystemParameters.DatabaseLocations>(dataPath.Value);

                    if (databaseLocations != null && databaseLocations.Configurations != null && databaseLocations.Configurations.Count > 0)
                    {
                        // This starts at the last used Order and keeps that value whenever no
                        // other Order is picked below.
                        int nowOrderToDeploy = databaseLocations.LastOrderDeployed;

                        // With several locations they are used in rotation by Order: the next
                        // higher one, wrapping around to the lowest.
                        if (databaseLocations.Configurations.Count > 1)
                        {
                            // For example, with Orders 1, 2, 3 and LastOrderDeployed = 1, the
                            // candidates are 2 and 3, so 2 is picked.
                            List<DatabaseConfiguration> databases = databaseLocations.Configurations.Where(dl => dl.Order > databaseLocations.LastOrderDeployed).ToList();

                            if (databases.Count > 0)
                            {
                                nowOrderToDeploy = databases.Min(dl => dl.Order);
                                configurationToDeploy = databases.First(df => df.Order == nowOrderToDeploy);
                            }
                            else
                            {
                                // Wrap-around: with Orders 1, 2, 3 and LastOrderDeployed = 3,
                                // nothing is higher, so the lowest lower Order, 1, is used.
                                List<DatabaseConfiguration> databasesSecond = databaseLocations.Configurations.Where(dl => dl.Order < databaseLocations.LastOrderDeployed).ToList();

                                if (databasesSecond.Count > 0)
                                {
                                    nowOrderToDeploy = databasesSecond.Min(dl => dl.Order);
                                    configurationToDeploy = databasesSecond.First(df => df.Order == nowOrderToDeploy);
                                }
                                else
                                {
                                    // Reached when every Order equals LastOrderDeployed. The first
                                    // entry is deployed and the stored Order does not change.
                                    configurationToDeploy = databaseLocations.Configurations.First();
                                }
                            }
                        }
                        else
                        {
                            // Single throws if the list has other than one entry, which the outer
                            // check makes impossible here.
                            configurationToDeploy = databaseLocations.Configurations.Single();
                        }

                        // This only changes the object in memory. It is written back to the system
                        // parameter only after the database has been verified.
                        databaseLocations.LastOrderDeployed = nowOrderToDeploy;
                    }
                }

                // The group path runs in this order: deploy on the primary, switch to full
                // recovery, take a backup to the share, join the group on the primary, restore and
                // join on manual-seeding secondaries, and register the dacpac on all replicas.
                if (_isAlwaysOnHighAvailabilityGroup)
                {
                    // Take a backup of the 'Full' MASTER database and put it on the Network Share
                    // RESTORE on all Replicas.
                    var networksharebackupPath = systemParameterManager.GetByKey(SystemParameterKeys.AvailabilityGroupBackupPath).Value;

                    // The database is deployed on the primary replica, not on databaseServer.
                    var primaryReplica = (ServerInstance)_alwaysOnHighAvailabilityGroup.GetPrimaryReplica().ServerName;

                    this.Deploy(primaryReplica, newDatabaseName, dacPackPathFilePath, configurationToDeploy, logAuditHelper);

                    // Full recovery is a requirement for adding a database to an availability
                    // group, and it is set before the backup is taken.
                    new CYNOVIK.Libraries.DAL.Config.LogDatabases(_settings.ConnectionString, this.CurrentUser).SetRecoveryFull(new LogDatabase() { Server = primaryReplica, Database = newDatabaseName }, logAuditHelper.CorrelationId);

                    // Backup first database without copy-only
                    var filePath = micosoftSqlServerManager.AvailabilityGroupBackupDatabaseOnPrimary(_alwaysOnHighAvailabilityGroup, newDatabaseName, networksharebackupPath);

                    // Add database to Availability Group
                    micosoftSqlServerManager.AvailabilityGroupAddDatabaseOnPrimary(_alwaysOnHighAvailabilityGroup, newDatabaseName);

                    // Secondaries with automatic seeding are left to the group. Only when a
                    // secondary uses manual seeding is the backup restored and joined there.
                    if (_alwaysOnHighAvailabilityGroup.GetSecondaryReplicas().Any(r => r.SeedingMode == SeedingMode.Manual))
                    {
                        // Wait for alter database on primary to complete
                        Thread.Sleep(2500);
                        // The backup file path returned on the primary is used for the restore on
                        // the secondaries.
                        micosoftSqlServerManager.AvailabilityGroupBackupRestoreDatabaseOnSecondary(_alwaysOnHighAvailabilityGroup, newDatabaseName, networksharebackupPath, filePath);

                        // Add database to Availability Group
                        micosoftSqlServerManager.AvailabilityGroupAddDatabaseOnSecondary(_alwaysOnHighAvailabilityGroup, newDatabaseName);
                    }

                    // Needs the database to be added to the Availability Group in order to be effective.
                    micosoftSqlServerManager.RegisterDacpacOnAllReplicas(_alwaysOnHighAvailabilityGroup, newDatabaseName);
                }
                else
                {

                    // Without a group, the database is deployed directly on the requested server.
                    this.Deploy(databaseServer, newDatabaseName, dacPackPathFilePath, configurationToDeploy, logAuditHelper);
                }

                var builder = new SqlConnectionStringBuilder(_settings.ConnectionString);

                // The record is marked local when the linked host is "localhost" or ".", or when a
                // group deployment went to the same server as the connection string.
                var serverIsRemote = true;
                if (Strings.Compare(linkedServer.GetHost(), "localhost", true) || Strings.Compare(linkedServer.GetHost(), ".", true))
                {
                    serverIsRemote = false;
                }
                else if (_isAlwaysOnHighAvailabilityGroup && Strings.Compare(databaseServer, builder.DataSource, true))
                {
                    serverIsRemote = false;
                }

                // The record is built here but is saved only after verification succeeds.
                var logTable = new LogDatabase()
                {
                    Server = linkedServer,
                    IsRemoteServer = serverIsRemote,
                    IsReadOnly = false,
                    Database = newDatabaseName,
                    Description = string.Empty
                };

                _log.Debug("New: '" + logTable.DatabaseOnServerToString() + "'");

                if (!startTime.HasValue)
                    logTable.StartDate = DateTimes.StartOf(DateTime.UtcNow.AddMinutes(10), DateTimes.Unit.Day);
                else
                    logTable.StartDate = DateTimes.StartOf(startTime.Value, DateTimes.Unit.Day);

                var info = string.Empty;

                // VerifyCreatedDatabase throws instead of returning false, so a failed check goes
                // to the catch below and nothing is saved.
                if (VerifyCreatedDatabase(logTable))
                {
                    // Give the specific access rights to the Log database
                    if (imServiceUsers.Count() > 0 && imLogAccessRoles.Count() > 0)
                    {
                        foreach (string user in imServiceUsers)
                        {
                            if (!(string.IsNullOrWhiteSpace(user)))
                            {
                                // In case that the user is the scanning account, then it is NOT needed to grant any access.
                                // It this case the user will instead become owner of the database.
                                if (!Strings.Compare(user, this.CurrentUser))
                                {
                                    foreach (string role in imLogAccessRoles)
                                    {
                                        if (!string.IsNullOrWhiteSpace(role))
                                        {
                                            try
                                            {
                                                // A failed grant is audited as Critical but does not
                                                // stop the remaining users and roles or the saving
                                                // of the record.
                                                this.logDatabasesManager.GrantServicesAccess(logTable, user, role, logAuditHelper.CorrelationId);
                                                _log.Debug("Granted the role: " + role + ", to user: " + user + " the access for the database: " + logTable.Database);
                                            }
                                            catch (Exception unableToAccess)
                                            {
                                                info = "Failed to grant the role: " + role + ", to user: " + user + " access for the database " + logTable.Database;
                                                auditManager.Save(logAuditHelper.CreateLog(info, LogAuditStatus.InProgress, LogAuditLevel.Critical));
                                                _log.Error(info, unableToAccess);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The current user is skipped because, as the creator, it
                                    // becomes the database owner.
                                    info = "Skip granting user " + user + " access for database " + logTable.Database +
                                           ", since the user created the database and will now become the owner";
                                    auditManager.Save(logAuditHelper.CreateLog(info, LogAuditStatus.InProgress, LogAuditLevel.Informative));
                                    _log.Info(info);
                                }
                            }
                        }
                    }

                    // Saving the record is what makes the new database known to later runs, for
                    // example to SelectActiveLogDatabase.
                    this.logDatabasesManager.Save(logTable, logAuditHelper.CorrelationId);

                    if (databaseLocations != null)
                    {
                        // The rotation position is saved only when the locations parameter was
                        // parsed, and only after success.
                        dataPath.Value = JsonConvert.SerializeObject(databaseLocations);
                        this.systemParameterManager.Save(dataPath, logAuditHelper.CorrelationId);
                    }

                    info = string.Format("Finished creating new Gallerel Log database '{0}' on server '{1}'", newDatabaseName, databaseServer);

                    _log.Info(info);
                    auditManager.Save(logAuditHelper.CreateLog(info, LogAuditStatus.InformationEvent));
                }
            }
            catch (Exception ex)
            {
                var message = "Exception: '" + ex.Message + "'";
                var innerEx = ex.InnerException;
                while (innerEx != null)
                {
                    message += ", InnerException: '" + innerEx.Message + "'";
                    innerEx = innerEx.InnerException;
                }

                var info = string.Format("Error creating the new Gallerel Log database '{0}' on server '{1}'", newDatabaseName, databaseServer);

                // Logged and audited as critical, then rethrown so that the calling check and
                // Run's catch also see it.
                LogFatal(info, ex);
                auditManager.Save(logAuditHelper.CreateLog(info, LogAuditStatus.Error, LogAuditLevel.Critical));
                throw;
            }
        }

        /// <summary>
        /// Verifies the created database.
        /// </summary>
        /// <param name="logDatabase">The log database.</param>
        /// <returns>System.Boolean.</returns>
        /// <exception cref="LogDatabaseException"></exception>
        private bool VerifyCreatedDatabase(LogDatabase logDatabase)
        {
            // Both flags must end up true. Otherwise a LogDatabaseException is thrown that carries
            // the record.
            bool available = false;
            bool consistent = false;

            if (_isAlwaysOnHighAvailabilityGroup)
            {
                // Read only so that its name can appear in the debug message below.
                var primaryReplica = _alwaysOnHighAvailabilityGroup.GetPrimaryReplica();

                try
                {
                    // An exception from the availability check is logged and treated as "not
                    // available".
                    available = this.logDatabasesManager.IsAvailable(logDatabase);
                }
                catch (Exception ex)
                {
                    _log.Error($"Check database: '{logDatabase.Database}' on primary replica : '{logDatabase.Server}' failed", ex);
                }

                if (available)
                    consistent = this.logDatabasesManager.IsConsistent(logDatabase);

                _log.Debug($"Check database: '{logDatabase.Database}' on primary replica : '{primaryReplica.ServerName}', IsAvailable: {available}, IsConsistent: {consistent}");
            }
            else
            {
                try
                {
                     // Outside a group, the check used is the one meant for a freshly created
                     // database.
                     available = this.logDatabasesManager.IsAvailableOnCreate(logDatabase);
                }
                catch (Exception ex)
                {
                    _log.Error($"Check database: '{logDatabase.Database}' on server : '{logDatabase.Server}' failed", ex);
                }

                if (available)
                    consistent = this.logDatabasesManager.IsConsistent(logDatabase);
            }

            if (available && consistent)
                return true;

            // The exception carries the record so that callers can see which database failed.
            throw new LogDatabaseException($"The newly created database could not be used and was therefore NOT added to the configuration database, {logDatabase.DatabaseOnServerToString()}, IsAvailable: {available}, IsConsistent: {consistent}") { LogDatabase = logDatabase };
        }

        /// <summary>
        /// Deploys the specified server.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="newDatabaseName">New name of the database.</param>
        /// <param name="dacPacPath">The dac pack path.</param>
        /// <param name="dc">The dc.</param>
        /// <param name="logAuditHelper">The log audit helper.</param>
        /// <exception cref="LogDatabaseException"></exception>
        public void Deploy(string server, String newDatabaseName, string dacPacPath, CYNOVIK.Libraries.Model.Config.SystemParameters.DatabaseConfiguration dc, LogAuditHelper logAuditHelper)
        {
            string result;

            if (Environment.UserInteractive)
            {
                // "." is shown as "localhost" in console output only; the value passed to the
                // deployment is unchanged.
                var hostServerToGetOutput = server == "." ? "localhost" : server;
                Console.WriteLine("");
                Console.WriteLine("Deploying a new Gallerel Log database: '" + newDatabaseName + "' on server: '" + hostServerToGetOutput + "'");
            }

            // With a configured location, IMLogDeployer deploys using that configuration.
            // Otherwise SqlPackage is resolved again and run with a fixed set of extra arguments.
            if (dc != null)
                result = new IMLogDeployer().DeployWithSqlPackage(newDatabaseName, server, dacPacPath, dc);
            else
            {
                this.UpdateSqlPackagePath(logAuditHelper.CorrelationId);
                result = IMDatabase.DeployWithSqlPackage(sqlPackagePath, newDatabaseName, server, dacPacPath, "/Properties:PopulateFilesOnFileGroups=False /v:CustomPathData=\"null\" /v:CustomPathImagedata=\"null\" /v:CustomPathIndex=\"null\"");
            }

            if (Environment.UserInteractive)
            {
                Console.WriteLine(result);
                Console.WriteLine("");
            }

            // Updating database (Complete) 
            // Successfully published database

            // Done: Updating database (Complete)
            // Done: Successfully published database

            if (result.Contains("Updating database (Complete)") && result.Contains("Successfully published database"))
            {
                _log.Info("Created database\r\n" + result);
            }
            else
            {
                LogFatal("Failed to create the database\r\n" + result);
                var errorMessage = "*** Could not deploy package.";

                // When the marker is found, the error text is whatever follows it.
                int startPosition = result.IndexOf(errorMessage) + errorMessage.Length;

                var error = result;

                // This check keeps Substring from throwing when the marker ends exactly at the end
                // of the output.
                if (startPosition < result.Length)
                    error = result.Substring(startPosition);

                // Throwing here stops CreateDatabase before any record is built or saved.
                throw new LogDatabaseException("Failed to create the database. The information about the new Log Database was therefore NOT added to the Config database, Log database: '" + newDatabaseName + "' on server: '" + server + "'\r\nError:" + error);
            }
        }

        /// <summary>
        /// Updates the SQL package path.
        /// </summary>
        /// <param name="correlationId">The correlation identifier.</param>
        private void UpdateSqlPackagePath(Guid correlationId)
        {
            // The stored executable path is used first if it exists on disk.
            var systemParameter = this.systemParameterManager.GetByKey(SystemParameterKeys.SqlPackageExecutable);
            this.sqlPackagePath = systemParameter.Value;

            if (string.IsNullOrEmpty(this.sqlPackagePath) || !File.Exists(this.sqlPackagePath))
            {
                var tempFilePath = this.sqlPackagePath;
                // The value from the search is saved back only when it differs from what was
                // stored.
                this.sqlPackagePath = IMDatabase.FindSqlPackage(".", 200);
                if (this.sqlPackagePath != tempFilePath)
                {
                    systemParameter.Value = this.sqlPackagePath;
                    this.systemParameterManager.Save(systemParameter, VALRITO.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid());
                }
            }

            // Only logged, never thrown, so a failure then shows up at deployment time.
            if (string.IsNullOrWhiteSpace(this.sqlPackagePath) || !File.Exists(this.sqlPackagePath))
                _log.Error("SystemParameter 'SqlPackageExecutable' is either empty, or the file is not accessible!");
        }

        /// <summary>
        /// Creates the name of the new database.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <returns>System.String.</returns>
        private string CreateNewDatabaseName(string server)
        {
            // The date placeholders use UTC date parts.
            var now = DateTime.UtcNow;
            // Names already recorded count as taken, even when no database with that name exists
            // on the server.
            var dbList = this.logDatabasesManager.GetAll().Select(lt => lt.Database).ToList();
            var databaseName = this.systemParameterManager.GetByKey(SystemParameterKeys.LogDatabaseName).Value;

            // "{year}" becomes four digits, and "{month}" and "{day}" become two digits each, so
            // month 3 becomes "03".
            if (databaseName.IndexOf("{year}") >= 0)
                databaseName = databaseName.Replace("{year}", now.Year.ToString("d4"));

            if (databaseName.IndexOf("{month}") >= 0)
                databaseName = databaseName.Replace("{month}", now.Month.ToString("d2"));

            if (databaseName.IndexOf("{day}") >= 0)
                databaseName = databaseName.Replace("{day}", now.Day.ToString("d2"));

            var checkName = databaseName;
            int numberExtension = 1;
            // Suffixes are added to the base name, not stacked. If "Name" and "Name_1" are taken,
            // the result is "Name_2".
            while (dbList.Any(lt => lt == checkName) || DatabaseExists(server, checkName))
            {
                checkName = databaseName + $"_{numberExtension}";
                numberExtension++;
            }
            return checkName;
        }

        /// <summary>
        /// Databases the exists.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="databaseName">Name of the database.</param>
        /// <returns><c>true</c> if the database exists, <c>false</c> otherwise.</returns>
        private bool DatabaseExists(string server, string databaseName)
        {
            int count = 0;

            // The existence check connects to the server's master database with the login of the
            // configured connection string (Windows authentication is not available under Mono).
            using (var conn = new SqlConnection(new SqlConnectionStringBuilder(_settings.ConnectionString) { DataSource = server, InitialCatalog = "master" }.ConnectionString))
            {
                conn.Open();
                using (var cmd = new SqlCommand("SELECT COUNT(1) FROM sys.databases WHERE name = @name", conn))
                {
                    cmd.Parameters.AddWithValue("@name", databaseName);
                    // If the result cannot be parsed, count stays 0 and the name is treated as
                    // free.
                    int.TryParse(cmd.ExecuteScalar().ToString(), out count);
                }

                conn.Close();
            }
            return (count >= 1);
        }
    }
}
