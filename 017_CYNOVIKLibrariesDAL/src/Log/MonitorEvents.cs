using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.Log.Helpers;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Api.v4.MonitorSearchResult;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Model.Log.MonitorSearch;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.Libraries.DAL.Log
{
    /// <summary>
    /// Data access for monitor events: the status changes of resources, stored in the log
    /// databases. Reads and deletes name the log server and database; an insert lets the procedure
    /// choose the active log database, like Log_Events_Insert.
    /// </summary>
    public class MonitorEvents : DataAccess
    {
        internal static readonly ILog log = LogManager.GetLogger("DAL MonitorEvents");

        public MonitorEvents(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }

        public void InsertEvent(MonitorEvent monitorEvent)
        {
            var p = new DynamicParameters();
            p.Add("@resourceId", monitorEvent.Resource.ResourceId);
            p.Add("@logDateTime", monitorEvent.LogDateTime);
            p.Add("@statusCode", (int)monitorEvent.StatusCode);

            // NULL means the status was the expected one.
            if (monitorEvent.ExpectedStatusCode.HasValue)
                p.Add("@expectedStatusCode", (int)monitorEvent.ExpectedStatusCode.Value);
            else
                p.Add("@expectedStatusCode", null);

            p.Add("@errorCode", monitorEvent.ErrorCode);
            p.Add("@logText", monitorEvent.LogText);
            p.Add("@domainUser", currentUser);

            Execute(p, "Log_MonitorEvents_Insert");
        }

        public int CountByMonitorViewId(int monitorViewId, DateTime fromDateTime, DateTime toDateTime, string server, string database)
        {
            var p = CreateDefaultParameters(fromDateTime, toDateTime, server, database);
            p.Add("@monitorViewId", monitorViewId);

            return Count(p, "Log_MonitorEvents_CountByMonitorViewId");
        }

        /// <summary>
        /// One page of the monitor view's events in this log database, newest first. The first
        /// itemsToSkip events of the page are left out, for a page that began in an earlier database.
        /// </summary>
        public List<MonitorEvent> SelectByMonitorViewId(int monitorViewId, DateTime fromDateTime, DateTime toDateTime, string server, string database, int numberOfItems, int page, int itemsToSkip)
        {
            var p = CreateDefaultParameters(fromDateTime, toDateTime, server, database);
            p.Add("@monitorViewId", monitorViewId);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@skip", itemsToSkip);

            return Query(p, "Log_MonitorEvents_SelectByMonitorViewId");
        }

        public int CountByResourceId(int resourceId, DateTime fromDateTime, DateTime toDateTime, string server, string database)
        {
            var p = CreateDefaultParameters(fromDateTime, toDateTime, server, database);
            p.Add("@resourceId", resourceId);

            return Count(p, "Log_MonitorEvents_CountByResourceId");
        }

        public List<MonitorEvent> SelectByResourceId(int resourceId, DateTime fromDateTime, DateTime toDateTime, string server, string database, int numberOfItems, int page, int itemsToSkip)
        {
            var p = CreateDefaultParameters(fromDateTime, toDateTime, server, database);
            p.Add("@resourceId", resourceId);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@skip", itemsToSkip);

            return Query(p, "Log_MonitorEvents_SelectByResourceId");
        }

        /// <summary>
        /// Removes the monitor events older than the retention the procedure reads
        /// (DaysToKeepMonitorEvents).
        /// </summary>
        public void DeleteOldMonitorEvents(string server, string database, Guid correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@logServerName", server);
            p.Add("@logDatabaseName", database);
            p.Add("@correlationId", correlationId);
            p.Add("@domainUser", currentUser);

            // Purging can run for a long time, so the long-timeout execute is used.
            ExecuteWithLongTimeout(p, "Log_MonitorEvents_DeleteOldMonitorEvents");
        }

        /// <summary>
        /// The resources of the search that belong to the monitor view; with no resources given,
        /// all resources of the monitor view.
        /// </summary>
        public List<SearchResources> MonitorSearchResources(SearchParameters searchParameters, int monitorViewId)
        {
            var p = new DynamicParameters();
            p.Add("@monitorViewId", monitorViewId);
            p.Add("@resources", ResourcesIdsTableType.Create(searchParameters.Resources ?? new List<SearchResources>()));

            using (var conn = GetSqlConnection())
            {
                return conn.Query<SearchResources>("cnfg_Resources_SelectSearchResourcesByMonitorViewId", p, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        public MonitorSearchCount MonitorSearchCount(SearchParameters searchParameters)
        {
            // No log databases or no resources means nothing to query.
            if (searchParameters.LogDatabases == null || searchParameters.LogDatabases.Count == 0 || searchParameters.Resources == null || searchParameters.Resources.Count == 0)
            {
                return new MonitorSearchCount()
                {
                    TotalNumberOfItemsAvailable = 0L,
                    SearchCountInLogDatabases = new List<MonitorSearchCountLogDatabase>()
                };
            }

            var p = DefaultLogDateTimeParameters(searchParameters);
            var helper = new MonitorSearchHelper(connectionString, currentUser);

            string sql = UnionOverLogDatabases(searchParameters, db => GetMonitorSearchWhereFilter(searchParameters, helper, db, true));

            try
            {
                var sql2 = AddResources(searchParameters).AppendLine(sql).ToString();
                List<MonitorSearchCountLogDatabase> searchCountInLogDatabases;
                using (var conn = GetSqlConnection())
                {
                    searchCountInLogDatabases = conn.Query<MonitorSearchCountLogDatabase>(sql2, p, commandTimeout: 300, commandType: CommandType.Text).ToList();
                }

                var sr = new MonitorSearchCount();
                sr.SearchCountInLogDatabases = searchCountInLogDatabases.Where(db => db.TotalNumberOfItemsAvailable > 0).ToList();
                sr.TotalNumberOfItemsAvailable = sr.SearchCountInLogDatabases.Sum(db => db.TotalNumberOfItemsAvailable);

                return sr;
            }
            catch (Exception e)
            {
                log.Error($"SQL Query failed: '\r\nDECLARE @logDateTimeFrom DATETIMEOFFSET(7) = '{searchParameters.From}'\r\n,@logDateTimeTo DATETIMEOFFSET(7) = '{searchParameters.To}'\r\n{sql}\r\n'", e);

                throw;
            }
        }

        /// <summary>
        /// One page of the events of the searched resources across all log databases, newest first.
        /// Without resources in the search, those of the monitor view are used.
        /// </summary>
        public List<MonitorSearchResultEvent> MonitorSearch(SearchParameters searchParameters, int monitorViewId)
        {
            if (searchParameters.Resources == null || searchParameters.Resources.Count == 0)
            {
                searchParameters.Resources = MonitorSearchResources(searchParameters, monitorViewId);
            }

            if (searchParameters.LogDatabases == null || searchParameters.LogDatabases.Count == 0 || searchParameters.Resources.Count == 0)
            {
                return new List<MonitorSearchResultEvent>();
            }

            var helper = new MonitorSearchHelper(connectionString, currentUser);
            var p = DefaultLogDateTimeParameters(searchParameters);

            // Page is 1-based; both ends are inclusive in the BETWEEN below.
            var first = searchParameters.NumberOfItems * (searchParameters.Page - 1) + 1;
            var last = first - 1 + searchParameters.NumberOfItems;

            string sql = UnionOverLogDatabases(searchParameters, db => GetMonitorSearchWhereFilter(searchParameters, helper, db, false));

            // Row numbers run across the union of all log databases, so paging is global.
            var searchSql = $@";WITH [SearchResult] AS (SELECT ROW_NUMBER() OVER (ORDER BY [LogDateTime] DESC) AS [RowNumber], * FROM ({sql}) AS [IMLogs])

SELECT [SR].*
FROM [SearchResult] SR
WHERE [RowNumber] BETWEEN @first AND @last
ORDER BY [SR].[RowNumber]
";
            p.Add("@first", first);
            p.Add("@last", last);

            try
            {
                using (var conn = GetSqlConnection())
                {
                    return conn.Query<MonitorSearchResultEvent>(AddResources(searchParameters).AppendLine(searchSql).ToString(), p, commandTimeout: 300, commandType: CommandType.Text).ToList();
                }
            }
            catch (Exception e)
            {
                log.Error($"SQL Query failed: '\r\nDECLARE @logDateTimeFrom DATETIMEOFFSET(7) = '{searchParameters.From}'\r\n,@logDateTimeTo DATETIMEOFFSET(7) = '{searchParameters.To}'\r\n{searchSql}\r\n'", e);

                throw;
            }
        }

        private static string UnionOverLogDatabases(SearchParameters searchParameters, Func<Model.Config.LogDatabase, StringBuilder> selectForLogDatabase)
        {
            // UNION ALL: each branch carries its own LogDatabaseId, so rows never repeat.
            return string.Join("\r\nUNION ALL\r\n", searchParameters.LogDatabases.Select(db => "(" + selectForLogDatabase(db) + ")"));
        }

        /// <summary>
        /// Declares @resources, the searched resources, which the join to the monitor events uses.
        /// </summary>
        private static StringBuilder AddResources(SearchParameters searchParameters)
        {
            return ResourcesIdsTableType.CreateRaw(searchParameters.Resources, "@resources");
        }

        /// <summary>
        /// Builds one SELECT per log database: full rows, or a count.
        /// </summary>
        private static StringBuilder GetMonitorSearchWhereFilter(SearchParameters searchParameters, MonitorSearchHelper helper, Model.Config.LogDatabase logDatabase, bool count)
        {
            var sb = new StringBuilder();

            if (count)
            {
                sb.Append($"SELECT COUNT_BIG(1) AS [TotalNumberOfItemsAvailable], {logDatabase.LogDatabaseId} AS [LogDatabaseId]");
            }
            else
            {
                sb.Append($"SELECT {logDatabase.LogDatabaseId} AS [LogDatabaseId], [ME].*");
            }

            sb.Append($" FROM {helper.GetIMLogDatabase_MonitorEvents(logDatabase)}");
            sb.Append(helper.JoinResources(logDatabase, searchParameters));
            sb.Append("\r\nWHERE [ME].[LogDateTime] BETWEEN @logDateTimeFrom AND @logDateTimeTo");
            sb.Append(helper.AddWhereCauseFilters(searchParameters));

            return sb;
        }

        private static DynamicParameters DefaultLogDateTimeParameters(SearchParameters searchParameters)
        {
            var p = new DynamicParameters();
            p.Add("@logDateTimeFrom", searchParameters.From, DbType.DateTimeOffset);

            // A To value on a whole second is widened to the end of that second, as for
            // notifications, so the inclusive BETWEEN covers it.
            if (searchParameters.To.Millisecond == 0 && searchParameters.To.Microseconds() == 0 && searchParameters.To.Nanoseconds() == 0)
            {
                searchParameters.To = searchParameters.To.AddTicks(9999999);
            }

            p.Add("@logDateTimeTo", searchParameters.To, DbType.DateTimeOffset);
            return p;
        }

        private static DynamicParameters CreateDefaultParameters(DateTime fromDateTime, DateTime toDateTime, string server, string database)
        {
            var p = new DynamicParameters();
            p.Add("@fromDateTime", fromDateTime);
            p.Add("@toDateTime", toDateTime);
            p.Add("@logServerName", server);
            p.Add("@logDatabaseName", database);
            return p;
        }

        private List<MonitorEvent> Query(DynamicParameters p, string procedureName)
        {
            using (var conn = GetSqlConnection())
            {
                return conn.Query<MonitorEvent>(procedureName, p, commandType: CommandType.StoredProcedure).ToList();
            }
        }
    }
}
