/*
 * Stores distributed notification records through a stored procedure and searches them across
 * several log databases with SQL built as text. Both search paths build one SELECT per log
 * database through GetNotificationSearchWhereFilter, chain them with UNION, and put the text from
 * AddAlarmsAndMonitorViews in front before running it on a new connection. The count path returns
 * totals per database with empty ones dropped. The page path numbers the combined rows newest
 * first and keeps one page. DefaultLogDateTimeParameters may widen searchParameters.To in place,
 * and the failure logs print the widened value.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.Log.Helpers;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Api.v4.NotificationSearchResult;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Model.Log.NotificationSearch;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.Libraries.DAL.Log
{
    public class DistributedNotifications : DataAccess
    {
        internal static readonly ILog log = LogManager.GetLogger("DAL MonitorEvents");

        public DistributedNotifications(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }

        /// <summary>
        /// AlarmId and MonitorViewId are left out of the parameter set when null instead of being
        /// sent as NULL. The result is the first value of the first row, or null when the procedure
        /// returns no rows.
        /// </summary>
        public Guid? Insert(DistributedNotification distributedNotification, Guid correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@notificationType", distributedNotification.NotificationType);

            if (distributedNotification.AlarmId != null)
            {
                p.Add("@alarmId", distributedNotification.AlarmId);
            }

            if (distributedNotification.MonitorViewId != null)
            {
                p.Add("@monitorViewId", distributedNotification.MonitorViewId);
            }

            // The explicit DateTimeOffset type keeps the offset of the timestamp.
            p.Add("@logDateTime", distributedNotification.LogDateTime, DbType.DateTimeOffset);
            p.Add("@statusCode", distributedNotification.StatusCode);
            p.Add("@logText", distributedNotification.LogText);
            p.Add("@correlationId", correlationId);
            // The user given to the constructor is recorded as @domainUser on every insert.
            p.Add("@domainUser", currentUser);

            using (var sql = GetSqlConnection())
            {
                return sql.Query<Guid?>("Log_DistributedNotifications_Insert", p, commandType: CommandType.StoredProcedure).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns one row per log database with a match and the sum of those rows. Without any log
        /// databases it returns a zero total and an empty list and never opens a connection.
        /// </summary>
        public NotificationSearchCount NotificationSearchCount(SearchParameters searchParameters)
        {
            if (searchParameters.LogDatabases == null || searchParameters.LogDatabases.Count == 0)
            {
                return new NotificationSearchCount()
                {
                    TotalNumberOfItemsAvailable = 0L,
                    SearchCountInLogDatabases = new List<NotificationSearchCountLogDatabase>()
                };
            }

            Dapper.DynamicParameters p = DefaultLogDateTimeParameters(searchParameters);
            var helper = new NotificationSearchHelper(connectionString, currentUser);

            int logDatabaseCounter = 0;
            string sql = "";

            foreach (var db in searchParameters.LogDatabases)
            {
                var whereFilter = GetNotificationSearchWhereFilter(searchParameters, helper, db, CountType.Basic);

                // With two databases the text becomes "(A)", a newline, "UNION" and then "(B)".
                // Each branch carries its own LogDatabaseId, so UNION keeps one row per database.
                if (logDatabaseCounter == 0)
                {
                    sql = $@"({whereFilter.ToString()})
";
                }
                else
                {
                    sql = $@"{sql}UNION
({whereFilter.ToString()})";
                }

                logDatabaseCounter++;
            }

            try
            {
                var sr = new NotificationSearchCount();
                var searchCountInLogDatabases = RawQuery_Count(sql, p, searchParameters);

                // Databases with a count of zero are dropped before summing. For example, counts
                // 5, 0 and 3 give a list of two entries and a total of 8.
                sr.SearchCountInLogDatabases = searchCountInLogDatabases.Where(db => db.TotalNumberOfItemsAvailable > 0).ToList();
                sr.TotalNumberOfItemsAvailable = sr.SearchCountInLogDatabases.Sum(db => db.TotalNumberOfItemsAvailable);

                return sr;
            }
            catch (Exception e)
            {
                // Logs the date bounds as DECLARE statements together with the query text, then
                // rethrows with the original stack trace.
                log.Error($"SQL Query failed: '\r\nDECLARE @logDateTimeFrom DATETIME(2) = '{searchParameters.From}'\r\n,@logDateTimeTo DATETIME(2) = '{searchParameters.To}'\r\n{sql}\r\n'", e);

                throw;
            }
        }

        public List<NotificationSearchResultDistributedNotification> NotificationSearch(SearchParameters searchParameters)
        {
            if (searchParameters.LogDatabases == null || searchParameters.LogDatabases.Count == 0)
            {
                return new List<NotificationSearchResultDistributedNotification>();
            }

            var helper = new NotificationSearchHelper(connectionString, currentUser);

            Dapper.DynamicParameters p = DefaultLogDateTimeParameters(searchParameters);

            // Page numbers start at 1. With NumberOfItems 20 and Page 3, first is 41 and last is
            // 60. Page 1 gives rows 1 to 20.
            var first = searchParameters.NumberOfItems * (searchParameters.Page - 1) + 1;
            var last = first - 1 + searchParameters.NumberOfItems;

            int logDatabaseCounter = 0;
            string sql = "";

            // As in the count, a null or empty LogDatabases list has already returned an empty
            // result above, so sql is never left empty here.
            foreach (var db in searchParameters.LogDatabases)
            {
                var whereFilter = GetNotificationSearchWhereFilter(searchParameters, helper, db, CountType.None);

                if (logDatabaseCounter == 0)
                {
                    sql = $@"({whereFilter.ToString()})
";
                }
                else
                {
                    sql = $@"{sql}UNION
({whereFilter.ToString()})";
                }

                logDatabaseCounter++;
            }

            // ROW_NUMBER over the combined union orders rows by LogDateTime descending, so row 1
            // is the newest across all databases. The inclusive BETWEEN on first and last then
            // cuts out one page.
            var searchSql = $@";WITH [SearchResult] AS (SELECT ROW_NUMBER() OVER (ORDER BY [LogDateTime] DESC) AS [RowNumber], *";
            searchSql = $@"{searchSql} FROM ({sql}) AS [IMLogs])

SELECT 
[SR].[DistributedNotificationId],
[SR].[NotificationType],
[SR].[AlarmId],
[SR].[MonitorViewId],
[SR].[LogDateTime],
[SR].[StatusCode],
[SR].[LogText],
[SR].[CorrelationId],
[SR].[CreatedBy],
[SR].[Created],
[SR].[LogDatabaseId]
FROM 
[SearchResult] SR
WHERE [RowNumber] BETWEEN {first} AND {last}
ORDER BY [SR].[RowNumber]
";

            try
            {
                return RawQuery_Select(searchSql, p, searchParameters);
            }
            catch (Exception e)
            {
                // Unlike the count log, this one also includes the alarm and monitor view text
                // that was put in front of the query.
                StringBuilder alarms_monitorViews = AddAlarmsAndMonitorViews(searchParameters);
                alarms_monitorViews.AppendLine(searchSql);
                var errorData = $"SQL Query failed: '\r\nDECLARE @logDateTimeFrom DATETIME2(7) = '{searchParameters.From}'\r\n,@logDateTimeTo DATETIME2(7) = '{searchParameters.To}'\r\n{alarms_monitorViews.ToString()}\r\n'";
                log.Error(errorData, e);

                throw;
            }
        }

        /// <summary>
        /// Runs with a 300-second command timeout, because a count may scan every selected
        /// database. The select path keeps the default timeout.
        /// </summary>
        private List<NotificationSearchCountLogDatabase> RawQuery_Count(string sql, DynamicParameters p, SearchParameters searchParameters)
        {
            StringBuilder alarms_monitorViews = AddAlarmsAndMonitorViews(searchParameters);

            alarms_monitorViews.AppendLine(sql);

            using (var conn = GetSqlConnection())
            {
                return
                    conn.Query<NotificationSearchCountLogDatabase>(alarms_monitorViews.ToString(), p, commandTimeout: 300, commandType: CommandType.Text)
                        .ToList();
            }
        }

        private static StringBuilder AddAlarmsAndMonitorViews(SearchParameters searchParameters)
        {
            StringBuilder sb = new StringBuilder();

            if (searchParameters.Alarms != null && searchParameters.Alarms.Count > 0)
            {
                StringBuilder id_array = Model.Config.Extensions.ConfigItemExtension.GetUniqueItemIds(searchParameters.Alarms).CreateRaw("@alarmIds");
                sb.AppendLine(id_array.ToString());
            }

            if (searchParameters.MonitorViews != null && searchParameters.MonitorViews.Count > 0)
            {
                StringBuilder id_array = Model.Config.Extensions.ConfigItemExtension.GetUniqueItemIds(searchParameters.MonitorViews).CreateRaw("@monitorViewIds");
                sb.AppendLine(id_array.ToString());
            }

            return sb;
        }

        /// <summary>
        /// Builds the From and To parameters shared by both searches.
        /// </summary>
        private static DynamicParameters DefaultLogDateTimeParameters(SearchParameters searchParameters)
        {
            var p = new DynamicParameters();

            p.Add("@logDateTimeFrom", searchParameters.From, DbType.DateTimeOffset);

            // When To has no fraction of a second, 9,999,999 ticks (0.9999999 s) are added so the
            // inclusive BETWEEN covers the whole last second. For example, 12:00:59.000 becomes
            // 12:00:59.9999999. Because this writes back to searchParameters, a second call leaves
            // To alone, since its milliseconds are then 999.
            if (searchParameters.To.Millisecond == 0 && searchParameters.To.Microseconds() == 0 && searchParameters.To.Nanoseconds() == 0)
            {
                searchParameters.To = searchParameters.To.AddTicks(9999999);
            }

            p.Add("@logDateTimeTo", searchParameters.To, DbType.DateTimeOffset);
            return p;
        }

        /// <summary>
        /// Writes one database's branch of the union: its select list, its source table and joins,
        /// and the date filter. LogDatabaseId is put in as a literal so each row or count can be
        /// traced to its database.
        /// </summary>
        private static StringBuilder GetNotificationSearchWhereFilter(SearchParameters searchParameters, NotificationSearchHelper helper, Model.Config.LogDatabase logDatabase, CountType countType)
        {
            var sb = new StringBuilder();

            if (countType == CountType.None)
            {
                sb.Append($"SELECT DISTINCT {logDatabase.LogDatabaseId} AS [LogDatabaseId],[DistributedNotificationId],[NotificationType],[AlarmId],[MonitorViewId],[LogDateTime],[StatusCode],[LogText],[CorrelationId],[CreatedBy],[Created]");
            }

            if (countType == CountType.Basic)
            {
                // When grouping is requested, COUNT_BIG(1) counts every joined row. Otherwise only
                // distinct notification ids are counted, so that joins to several alarms or
                // monitor views don't count one notification more than once.
                if (searchParameters.GroupBy != null && searchParameters.GroupBy.Count > 0)
                {
                    sb.Append($"SELECT COUNT_BIG(1) [TotalNumberOfItemsAvailable], {logDatabase.LogDatabaseId} AS [LogDatabaseId]");
                }
                else
                {
                    sb.Append($"SELECT COUNT_BIG(DISTINCT [DN].[DistributedNotificationId]) AS [TotalNumberOfItemsAvailable], {logDatabase.LogDatabaseId} AS [LogDatabaseId]");
                }
            }

            // The WHERE clause refers to the [DN] alias, so the table text and join text from the
            // helper must define it.
            sb.Append($" FROM {helper.GetLogDatabase_DistributedNotifications(logDatabase)}");
            sb.Append(helper.JoinAlarmsMonitorViews(logDatabase, searchParameters));
            sb.Append($"\r\nWHERE [DN].[LogDateTime] BETWEEN @logDateTimeFrom AND @logDateTimeTo");

            return sb;
        }

        private List<DistributedNotification> Query(DynamicParameters p, string procedureName)
        {
            using (var db = GetSqlConnection())
            {
                return db.Query<DistributedNotification>(procedureName, p).ToList();
            }
        }

        /// <summary>
        /// Puts the same id text as the count in front of the paged query and maps each row onto
        /// the result type by column name.
        /// </summary>
        private List<NotificationSearchResultDistributedNotification> RawQuery_Select(string sql, DynamicParameters p, SearchParameters searchParameters)
        {
            StringBuilder alarms_monitorViews = AddAlarmsAndMonitorViews(searchParameters);
            alarms_monitorViews.AppendLine(sql);

            using (var conn = GetSqlConnection())
            {
                return conn.Query<NotificationSearchResultDistributedNotification>(alarms_monitorViews.ToString(), p, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Tells GetNotificationSearchWhereFilter which select list to write.
        /// </summary>
        private enum CountType
        {
            None,
            Basic,
            GroupBy,
            LazyGroupBy
        }
    }
}
