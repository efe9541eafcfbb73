/*
 * Manages log database configuration records and runs maintenance and reporting against the
 * databases they describe, mostly by calling stored procedures through Dapper. Lookups, paging,
 * insert and update all go through the protected Query helper, which maps rows to LogDatabase.
 * Maintenance and report methods identify the target database by server and database name, built
 * either by DefaultParameters or inline. Each method opens and disposes its own connection, so
 * calls share no state beyond the connection string and current user passed to the base class.
 * Most writes run inside a TransactionScope that is completed only after the procedure returns
 * without throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Transactions;
using Dapper;
using VALRITO.Libraries.Common.Data;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Api.v4.LogDatabaseReport;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.DAL.Config
{
	public class LogDatabases : DataAccess
	{
		/// <summary>
		/// Ad hoc size query: {0} is the server used as the first part of a four-part name, {1} the
		/// database name inside string literals. sys.master_files reports size in 8 KB pages, so
		/// dividing the sum by 128 gives megabytes; for example, 12800 pages gives 100, and integer
		/// division truncates any remainder.
		/// </summary>
		private const string SQLPROCGETDATABASESIZE = "SELECT total_size_mb = CAST(SUM(size) / 128 AS INT) FROM [{0}].[master].[sys].[master_files] WITH(NOWAIT) WHERE DB_NAME(database_id) = '{1}' OR '{1}' IS NULL GROUP BY database_id";

		public LogDatabases(string connectionString, string currentUser)
			: base(connectionString, currentUser)
		{
		}

		public List<LogDatabase> SelectAll()
		{
			// Passing null parameters runs the procedure with no arguments, unlike the paged
			// overload that shares its name.
			return Query(null, "cnfg_LogDatabases_SelectAll").ToList();
		}

		public List<LogDatabase> SelectAll(int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@numberOfItems", numberOfItems);
			dynamicParameters.Add("@page", page);

			// An empty or null filter is left out, but a filter of only spaces is still sent;
			// orderBy below is dropped for whitespace too, so the two arguments follow different
			// rules.
			if (!string.IsNullOrEmpty(filter))
			{
				dynamicParameters.Add("@filter", filter);
			}

			if (!string.IsNullOrWhiteSpace(orderBy))
			{
				dynamicParameters.Add("@orderBy", orderBy);
			}

			return Query(dynamicParameters, "cnfg_LogDatabases_SelectAll").ToList();
		}

		public LogDatabase SelectById(int logDatabaseId)
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@logDatabaseId", logDatabaseId);

			// Returns null when no row matches the id.
			return Query(dynamicParameters, "cnfg_LogDatabases_SelectById").FirstOrDefault();
		}

		public IList<LogDatabase> SelectByIterval(DateTime fromDate, DateTime toDate)
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@fromDate", fromDate);
			dynamicParameters.Add("@toDate", toDate);

			return Query(dynamicParameters, "cnfg_LogDatabases_SelectByInterval").ToList();
		}

		public int CountAll(string filter = "")
		{
			var dynamicParameters = new DynamicParameters();

			// Applies the same rule as the paged SelectAll, so a filter that is left out there is
			// left out here too and the count matches the page query.
			if (!string.IsNullOrEmpty(filter))
			{
				dynamicParameters.Add("@filter", filter);
			}

			return Count(dynamicParameters, "cnfg_LogDatabases_CountAll");
		}

		public virtual void Delete(int logDatabaseId, Guid? correlationId)
		{
			using (var sqlConnection = GetSqlConnection())
			{
				var dynamicParameters = new DynamicParameters();
				dynamicParameters.Add("@logDatabaseId", logDatabaseId);
				dynamicParameters.Add("@domainUser", currentUser);

				// The correlation id is sent only when supplied, so the procedure gets no value
				// for it when the argument is null.
				if (correlationId.HasValue)
				{
					dynamicParameters.Add("@correlationId", correlationId);
				}

				using (var scope = new TransactionScope(TransactionScopeOption.Required))
				{
					// Complete is reached only if the procedure returns without throwing;
					// otherwise disposing the scope leaves the transaction uncompleted.
					sqlConnection.Execute("cnfg_LogDatabases_Delete", dynamicParameters, commandType: CommandType.StoredProcedure);
					scope.Complete();
				}
			}
		}

		public virtual void SetRecoveryFull(LogDatabase logDatabase, Guid correlationId)
		{
			SetRecoveryMode(logDatabase, "FULL", correlationId);
		}

		public virtual void SetRecoverySimple(LogDatabase logDatabase, Guid correlationId)
		{
			SetRecoveryMode(logDatabase, "SIMPLE", correlationId);
		}

		private void SetRecoveryMode(LogDatabase logDatabase, string mode, Guid correlationId)
		{
			// Recovery mode uses the @logServerName and @logDatabaseName names from
			// DefaultParameters, not the @serverName names used by insert and update.
			var dynamicParameters = DefaultParameters(logDatabase);
			dynamicParameters.Add("@recoveryMode", mode);
			dynamicParameters.Add("@correlationId", correlationId);

			using (var sqlConnection = GetSqlConnection())
			{
				using (var scope = new TransactionScope(TransactionScopeOption.Required))
				{
					// A 120 second timeout allows for a mode change that can take longer than the
					// default command timeout.
					sqlConnection.Execute("cnfg_LogDatabases_RecoveryMode", dynamicParameters, commandTimeout: 120, commandType: CommandType.StoredProcedure);
					scope.Complete();
				}
			}
		}

		public string Backup(LogDatabase logDatabase, string backupDirectory, string backupFilename, Guid correlationId)
		{
			var dynamicParameters = DefaultParameters(logDatabase);
			dynamicParameters.Add("@backupDirectory", backupDirectory);
			dynamicParameters.Add("@backupFilename", backupFilename);
			dynamicParameters.Add("@correlationId", correlationId);

			using (var sqlConnection = GetSqlConnection())
			{
				using (var scope = new TransactionScope(TransactionScopeOption.Required))
				{
					// Dapper buffers by default, so the rows are already read by the time the
					// scope is completed.
					var result = sqlConnection.Query<string>("cnfg_LogDatabases_Backup", dynamicParameters, commandTimeout: 300, commandType: CommandType.StoredProcedure);
					scope.Complete();

					// Returns the first column of the first row the procedure yields; First throws
					// if no row comes back.
					return result.First();
				}
			}
		}

		public void BackupRestore(LogDatabase logDatabase, string backupDirectory, string backupFilename, Guid correlationId)
		{
			var dynamicParameters = DefaultParameters(logDatabase);
			dynamicParameters.Add("@backupDirectory", backupDirectory);
			dynamicParameters.Add("@backupFilename", backupFilename);
			dynamicParameters.Add("@correlationId", correlationId);

			using (var sqlConnection = GetSqlConnection())
			{
				using (var scope = new TransactionScope(TransactionScopeOption.Required))
				{
					// Same parameters and timeout as Backup, but no result is read back.
					sqlConnection.Execute("cnfg_LogDatabases_BackupRestore", dynamicParameters, commandTimeout: 300, commandType: CommandType.StoredProcedure);
					scope.Complete();
				}
			}
		}

		public LogDatabaseReport GetLogDatabaseReport(LogDatabase logDatabase)
		{
			// Runs five separate procedure calls in initializer order, each on its own connection;
			// an exception in any of them, such as from Single in the server part, aborts the
			// whole report.
			return new LogDatabaseReport()
			{
				Server = GetLogDatabaseReportServer(logDatabase),
				Information = GetLogDatabaseReportInformation(logDatabase),
				Backups = GetLogDatabaseReportBackups(logDatabase),
				Indexes = GetLogDatabaseReportIndexes(logDatabase),
				EventCount = GetLogDatabaseReportEventCount(logDatabase)
			};
		}

		public List<LogDatabaseReportIndex> GetLogDatabaseReportIndexes(LogDatabase logDatabase)
		{
			var dynamicParameters = DefaultParameters(logDatabase);

			using (var sqlConnection = GetSqlConnection())
			{
				return sqlConnection.Query<LogDatabaseReportIndex>("cnfg_LogDatabases_Report_Indexes", dynamicParameters, commandTimeout: 300, commandType: CommandType.StoredProcedure).ToList();
			}
		}

		public List<LogDatabaseReportBackup> GetLogDatabaseReportBackups(LogDatabase logDatabase)
		{
			var dynamicParameters = DefaultParameters(logDatabase);

			using (var sqlConnection = GetSqlConnection())
			{
				return sqlConnection.Query<LogDatabaseReportBackup>("cnfg_LogDatabases_Report_Backup", dynamicParameters, commandTimeout: 300, commandType: CommandType.StoredProcedure).ToList();
			}
		}

		public List<LogDatabaseReportEventCount> GetLogDatabaseReportEventCount(LogDatabase logDatabase)
		{
			var dynamicParameters = DefaultParameters(logDatabase);
			var result = new List<LogDatabaseReportEventCount>();

			using (var sqlConnection = GetSqlConnection())
			{
				LogDatabaseReportEventCount currentEventCount = null;

				// Multi-mapping splits each row at the MessageTypeId column: earlier columns fill
				// the event count, and that column onward fills its MessageType.
				sqlConnection.Query<LogDatabaseReportEventCount, MessageType, LogDatabaseReportEventCount>(
					"cnfg_LogDatabases_Report_EventCount",
					(ec, mt) =>
					{
						// Every row becomes its own list entry; the lambda's return value is not
						// used, since the list is built by side effect.
						currentEventCount = ec;
						currentEventCount.MessageType = mt;
						result.Add(currentEventCount);
						return currentEventCount;
					},
					dynamicParameters,
					splitOn: "MessageTypeId",
					commandTimeout: 600,
					commandType: CommandType.StoredProcedure
					);
			}

			return result;
		}

		public LogDatabaseReportInformation GetLogDatabaseReportInformation(LogDatabase logDatabase)
		{
			LogDatabaseReportInformation currentInformation = null;
			var dynamicParameters = DefaultParameters(logDatabase);

			using (var sqlConnection = GetSqlConnection())
			{
				// Size and time come from separate procedures and may each be null; they are
				// merged into the information object below.
				var size = sqlConnection.Query<LogDatabaseReportInformation>("cnfg_LogDatabases_Report_Size", dynamicParameters, commandTimeout: 300, commandType: CommandType.StoredProcedure).FirstOrDefault();
				var timeParameters = new DynamicParameters();
				// The time procedure is keyed only by LogDatabaseId, not by server and database
				// name.
				timeParameters.Add("@logDatabaseId", logDatabase.LogDatabaseId);
				var time = sqlConnection.Query<LogDatabaseReportInformation>("cnfg_LogDatabases_Report_Time", timeParameters, commandTimeout: 300, commandType: CommandType.StoredProcedure).FirstOrDefault();

				// The information procedure returns one row per file, with columns from Name
				// onward describing the file. For example, three rows yield one information object
				// holding three files.
				sqlConnection.Query<LogDatabaseReportInformation, LogDatabaseReportFile, LogDatabaseReportInformation>(
					"cnfg_LogDatabases_Report_Information",
					(i, f) =>
					{
						// Only the first row creates the result and copies size and time into it;
						// later rows only append their file.
						if (currentInformation == null)
						{
							currentInformation = i;

							if (size != null)
							{
								currentInformation.Size = size.Size;
								currentInformation.SpaceUsed = size.SpaceUsed;
								currentInformation.SizeToSplitDatabaseOn = size.SizeToSplitDatabaseOn;
							}

							if (time != null)
							{
								currentInformation.StartDate = time.StartDate;
								currentInformation.EndDate = time.EndDate;
								currentInformation.Days = time.Days;
								currentInformation.DaysToSplitDatabaseOn = time.DaysToSplitDatabaseOn;
							}

							currentInformation.Files = new List<LogDatabaseReportFile>();
						}

						currentInformation.Files.Add(f);
						return currentInformation;
					},
					dynamicParameters,
					splitOn: "Name",
					commandTimeout: 300,
					commandType: CommandType.StoredProcedure);
			}

			// Null when the information procedure returns no rows, even if size or time were
			// found.
			return currentInformation;
		}

		public LogDatabaseReportServer GetLogDatabaseReportServer(LogDatabase logDatabase)
		{
			var dynamicParameters = DefaultParameters(logDatabase);

			using (var sqlConnection = GetSqlConnection())
			{
				// Single throws unless the procedure returns exactly one row.
				return sqlConnection.Query<LogDatabaseReportServer>("cnfg_LogDatabases_Report_Server", dynamicParameters, commandTimeout: 300, commandType: CommandType.StoredProcedure).Single();
			}
		}

		private static DynamicParameters DefaultParameters(LogDatabase logDatabase)
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@logServerName", logDatabase.Server);
			dynamicParameters.Add("@logDatabaseName", logDatabase.Database);

			return dynamicParameters;
		}

		public virtual List<KeyValuePair<string, string>> GetPropertiesForLogDatabase(LogDatabase logDatabase)
		{
			var listofParams = new List<SqlParameter>();
			var paramServer = new SqlParameter("@server", System.Data.SqlDbType.VarChar) { Value = logDatabase.Server };
			var paramDatabase = new SqlParameter("@database", System.Data.SqlDbType.VarChar) { Value = logDatabase.Database };
			listofParams.Add(paramServer);
			listofParams.Add(paramDatabase);

			var ds = new System.Data.DataSet();
			using (var sqlConnection = GetSqlConnection())
			{
				// The connection and command are built outside the try, so failures there
				// propagate; only errors from Fill are caught.
				using (var da = new System.Data.SqlClient.SqlDataAdapter(GetSqlCommand(sqlConnection, "cnfg_Admin_Report", listofParams)))
				{
					try
					{
						da.Fill(ds);
					}
					catch (Exception ex)
					{
						// swallow the error and add a reason for failure when retrieving properties
						var _list = new List<KeyValuePair<string, string>>();
						// The failure is returned as data: a single pair whose key is a fixed
						// message and whose value is the full exception text, which callers
						// receive in place of properties.
						_list.Add(new KeyValuePair<string, string>("Failed to retrieve properties for Log Database.", ex.ToString()));
						return _list;
					}
				}
			}

			// With no data in the set, an empty list is returned rather than null.
			if (VALRITO.Libraries.Common.Data.DataSet.HasData(ds))
			{
				return ExtractLogDatabaseInformationFromReportDatabase(ds);
			}

			return new List<KeyValuePair<string, string>>() { };
		}

		private List<KeyValuePair<string, string>> ExtractLogDatabaseInformationFromReportDatabase(System.Data.DataSet ds)
		{
			var list = new List<KeyValuePair<string, string>>();
			// Flattens every table, row and column into pairs in order, so keys repeat across
			// rows; a table with columns A and B and two rows gives A, B, A, B.
			foreach (System.Data.DataTable dt in ds.Tables)
			{
				foreach (System.Data.DataRow dr in dt.Rows)
				{
					foreach (System.Data.DataColumn dc in dt.Columns)
					{
						// Formatting a DBNull cell yields an empty string, so null values become
						// empty values rather than being skipped.
						list.Add(new KeyValuePair<string, string>(dc.ColumnName, string.Format("{0}", dr[dc])));
					}
				}
			}

			return list;
		}

		public LogDatabase Insert(LogDatabase logDatabase, Guid correlationId)
		{
			var dynamicParameters = CreateDefaultInsertUpdateParameters(logDatabase, correlationId);
			dynamicParameters.Add("@startDate", logDatabase.StartDate);

			// The end date is sent only when it is not before the start date; a default or earlier
			// end date is left out, so the procedure gets no @endDate.
			if (logDatabase.EndDate >= logDatabase.StartDate)
				dynamicParameters.Add("@endDate", logDatabase.EndDate);

			LogDatabase insertedLogDatabase = null;

			using (var scope = new TransactionScope(TransactionScopeOption.Required))
			{
				// Returns the row the procedure yields for the new record, or null if it yields
				// none.
				insertedLogDatabase = Query(dynamicParameters, "cnfg_LogDatabases_Insert").FirstOrDefault();
				scope.Complete();
			}

			return insertedLogDatabase;
		}

		public LogDatabase Update(LogDatabase logDatabase, Guid correlationId)
		{
			var dynamicParameters = CreateDefaultInsertUpdateParameters(logDatabase, correlationId);
			dynamicParameters.Add("@logDatabaseId", logDatabase.LogDatabaseId);

			using (var scope = new TransactionScope(TransactionScopeOption.Required))
			{
				// The argument is replaced by the row the procedure returns, so the caller gets
				// null if no row comes back.
				logDatabase = Query(dynamicParameters, "cnfg_LogDatabases_Update").FirstOrDefault();
				scope.Complete();
			}

			return logDatabase;
		}

		private DynamicParameters CreateDefaultInsertUpdateParameters(LogDatabase logDatabase, Guid correlationId)
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@serverName", logDatabase.Server);
			dynamicParameters.Add("@isRemoteServer", logDatabase.IsRemoteServer);
			dynamicParameters.Add("@isReadOnly", logDatabase.IsReadOnly);
			dynamicParameters.Add("@databaseName", logDatabase.Database);
			dynamicParameters.Add("@description", logDatabase.Description);
			dynamicParameters.Add("@domainUser", currentUser);
			dynamicParameters.Add("@correlationId", correlationId);
			return dynamicParameters;
		}

		public bool CheckAvailability(LogDatabase logDatabase)
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@serverName", logDatabase.Server);
			dynamicParameters.Add("@databaseName", logDatabase.Database);
			dynamicParameters.Add("@domainUser", currentUser);

			try
			{
				using (var sqlConnection = GetSqlConnection())
				{
					// Rows returned are ignored; availability means only that the procedure ran
					// without throwing.
					sqlConnection.Query<string>("cnfg_LogDatabases_CheckAvailability", dynamicParameters, commandType: CommandType.StoredProcedure);
				}

				return true;
			}
			catch (Exception ex)
			{
				// Any exception, including a failure to connect, is traced and turned into false,
				// so callers cannot tell why the check failed.
				Trace.WriteLine(ex.ToString());
				return false;
			}
		}

		public bool CheckAvailabilityOnCreate(LogDatabase logDatabase)
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@serverName", logDatabase.Server);
			dynamicParameters.Add("@databaseName", logDatabase.Database);
			dynamicParameters.Add("@domainUser", currentUser);

			try
			{
				using (var sqlConnection = GetSqlConnection())
				{
					// Same procedure as CheckAvailability, but the catch rethrows, so the caller
					// gets the original exception instead of false.
					sqlConnection.Query<string>("cnfg_LogDatabases_CheckAvailability", dynamicParameters, commandType: CommandType.StoredProcedure);
				}

				return true;
			}
			catch
			{
				throw;
			}
		}

		public LogDatabase SelectArchiveTime(LogDatabase logDatabase)
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@serverName", logDatabase.Server);
			dynamicParameters.Add("@databaseName", logDatabase.Database);

			// Returns null when the procedure yields no row.
			LogDatabase dbArchiveTime = Query(dynamicParameters, "cnfg_LogDatabases_ArchiveTime").FirstOrDefault();
			if (dbArchiveTime == null)
			{
				return null;
			}

			// SpecifyKind only labels the stored value as UTC without shifting it;
			// DateTime.MinValue is left as read, with its kind unchanged.
			if (dbArchiveTime.StartDate != DateTime.MinValue)
			{
				dbArchiveTime.StartDate = System.DateTime.SpecifyKind(dbArchiveTime.StartDate, DateTimeKind.Utc);
			}

			if (dbArchiveTime.EndDate != DateTime.MinValue)
			{
				dbArchiveTime.EndDate = System.DateTime.SpecifyKind(dbArchiveTime.EndDate, DateTimeKind.Utc);
			}

			return dbArchiveTime;
		}

		public void Shrink(LogDatabase logDatabase)
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@logServerName", logDatabase.Server);
			dynamicParameters.Add("@logDatabaseName", logDatabase.Database);
			dynamicParameters.Add("@domainUser", currentUser);

			// Runs through the base class's long-timeout helper; nothing is returned.
			ExecuteWithLongTimeout(dynamicParameters, "cnfg_LogDatabases_Shrink");
		}

		public int IndexesReorganize(LogDatabase logDatabase)
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@logServerName", logDatabase.Server);
			dynamicParameters.Add("@logDatabaseName", logDatabase.Database);
			dynamicParameters.Add("@domainUser", currentUser);

			// Returns whatever count the base class's long-timeout helper reports for the
			// procedure.
			return CountWithLongTimeout(dynamicParameters, "cnfg_LogDatabases_IndexesReorganize");
		}

		public int SizeInMegabyte(LogDatabase logDatabase)
		{
			using (var sqlConnection = GetSqlConnection())
			{
				// The server name goes inside square brackets, so each closing bracket is doubled;
				// the database name goes inside single quotes, so each quote is doubled. Null
				// names become empty strings before escaping.
				var server = (logDatabase.Server ?? string.Empty).Replace("]", "]]");
				var database = (logDatabase.Database ?? string.Empty).Replace("'", "''");
				string sql = string.Format(SQLPROCGETDATABASESIZE, server, database);
				// A timeout of 0 removes the command time limit. GROUP BY gives one row per
				// matching database, and Single throws unless exactly one row comes back.
				return sqlConnection.Query<int>(sql, commandTimeout: 0, commandType: CommandType.Text).Single();
			}
		}

		public bool CheckConsistency(LogDatabase logDatabase)
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@serverName", logDatabase.Server);
			dynamicParameters.Add("@databaseName", logDatabase.Database);
			dynamicParameters.Add("@domainUser", currentUser);

			using (var sqlConnection = GetSqlConnection())
			{
				// The result is ignored; true means the procedure ran without throwing, and any
				// exception propagates to the caller.
				sqlConnection.Query<string>("cnfg_LogDatabases_CheckConsistency", dynamicParameters, commandType: CommandType.StoredProcedure);
				return true;
			}
		}

		protected IEnumerable<LogDatabase> Query(DynamicParameters dynamicParameters, string procedureName)
		{
			using (var sqlConnection = GetSqlConnection())
			{
				// Dapper buffers results by default, so the rows are read into memory before the
				// connection is disposed and the sequence stays usable after return.
				return sqlConnection.Query<LogDatabase>(procedureName, dynamicParameters, commandType: CommandType.StoredProcedure);
			}
		}

		public void GrantServicesAccess(LogDatabase logDatabase, string serviceUser, string role, Guid correlationId)
		{
			var dynamicParameters = new DynamicParameters();
			dynamicParameters.Add("@serverName", logDatabase.Server);
			dynamicParameters.Add("@databaseName", logDatabase.Database);
			dynamicParameters.Add("@databaseUser", serviceUser);
			dynamicParameters.Add("@role", role);
			dynamicParameters.Add("@correlationId", correlationId);

			using (var sqlConnection = GetSqlConnection())
			{
				// Unlike most writes here, the grant runs without a TransactionScope.
				sqlConnection.Execute("cnfg_LogDatabases_GrantAccess", dynamicParameters, commandType: CommandType.StoredProcedure);
			}
		}

		public LogDatabase SelectActive()
		{
			// Null when the procedure returns no active database.
			return Query(null, "cnfg_LogDatabases_SelectActive").FirstOrDefault();
		}

		public List<LogDatabase> SelectAllNoneActive(bool includeReadOnly)
		{
			var dynamicParameters = new DynamicParameters();
			// The flag is passed straight through; which rows it includes is decided by the
			// procedure.
			dynamicParameters.Add("@includeReadOnly", includeReadOnly);
			return Query(dynamicParameters, "cnfg_LogDatabases_SelectAllNoneActive").ToList();
		}
	}
}
