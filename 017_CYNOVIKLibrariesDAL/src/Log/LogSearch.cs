/*
 * Searches logged events across one or more log databases and returns counts, pages of events, or
 * pages of groups of events. The Flow methods call GetFlowSearchWhereFilter once per log database
 * to build a complete SELECT, join the pieces with UNION, and wrap the result in paging SQL. Only
 * the two date bounds from DefaultLogDateTimeParameters are bound as Dapper parameters; everything
 * else is written into the SQL text. The RawQuery_ methods then turn the flat rows into object
 * trees. The tracked-message methods instead pass SQL fragments as string arguments to stored
 * procedures, and the event-detail methods call stored procedures with plain parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.Log.Helpers;
using CYNOVIK.Libraries.Model;
using CYNOVIK.Libraries.Model.Api.v4.FlowEventDetails;
using FlowSearchResult = CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Model.Log.Search;
using System.Data.SqlClient;
using System.Text;

namespace CYNOVIK.Libraries.DAL.Log
{
    /// <summary>
    /// Holds no search state between calls: every method builds its SQL, parameters and row-merging
    /// state locally. It uses the base class's connectionString, currentUser and GetSqlConnection.
    /// Each Flow method creates its own FlowSearchHelper with the same credentials.
    /// </summary>
    public class LogSearch : DataAccess
    {
        /// <summary>
        /// One static logger shared by all instances. It records the failing SQL before an
        /// exception is rethrown, and the argument lists of the stored-procedure searches at debug
        /// level.
        /// </summary>
        internal static readonly log4net.ILog log = log4net.LogManager.GetLogger("DAL LogSearch");

        /// <summary>
        /// Both values go straight to the base class. The Flow methods later pass the same pair on
        /// to each FlowSearchHelper they create.
        /// </summary>
        public LogSearch(string connectionString, string currentUser)
            : base(connectionString, currentUser) { }

#region Flow Search 

        /// <summary>
        /// Count the number of Events matching the SearchParameters filters
        /// </summary>
        public FlowSearchResult.FlowSearchCount FlowSearchCount(SearchParameters searchParameters)
        {
            // A null or empty database list returns a zero result without opening a connection, so
            // callers can always read SearchCountInLogDatabases.
            if (searchParameters.LogDatabases == null || searchParameters.LogDatabases.Count == 0)
            {
                return new FlowSearchResult.FlowSearchCount
                {
                    TotalNumberOfItemsAvailable = 0, SearchCountInLogDatabases = new List<FlowSearchResult.FlowSearchCountLogDatabase>()
                };
            }

            // Built before the SQL text on purpose: this call can move searchParameters.To to the
            // end of its second, and the error message below then shows the moved value.
            DynamicParameters p = DefaultLogDateTimeParameters(searchParameters);

            var helper = new FlowSearchHelper(connectionString, currentUser);
            var unionSql = "";
            // The counter only tells the first piece from the rest. With databases A and B the
            // text becomes "(selectA)\r\nUNION\r\n(selectB)", and every piece carries its own
            // LogDatabaseId column.
            var first = 0;

            foreach (var logDatabase in searchParameters.LogDatabases)
            {
                // Basic yields one COUNT_BIG row per database. When GroupBy has entries, it yields
                // one row per group instead, because the piece then ends in a GROUP BY.
                var whereFilter = GetFlowSearchWhereFilter(searchParameters, helper, logDatabase, CountType.Basic);

                if (first == 0)
                {
                    unionSql = $"({whereFilter.ToString()})\r\n";
                }
                else
                {
                    unionSql = $"{unionSql}UNION\r\n({whereFilter.ToString()})";
                }
                first++;
            }

            try
            {
                var retVal = new FlowSearchResult.FlowSearchCount();
                // Each union row becomes one FlowSearchCountLogDatabase. Rows with a zero count
                // are dropped and the total is the sum of the rest: counts 120, 0 and 30 leave two
                // entries and a total of 150. With group-by fields one database can contribute
                // several rows, and all of them are added.
                var items = RawQuery_Count(unionSql, p);
                //VALRITO-6776 filter out databases with zero count.
                retVal.SearchCountInLogDatabases = items.Where(db => db.TotalNumberOfItemsAvailable > 0).ToList();
                retVal.TotalNumberOfItemsAvailable = retVal.SearchCountInLogDatabases.Sum(db => db.TotalNumberOfItemsAvailable);
                return retVal;
            }
            catch (Exception e)
            {
                // The logged text starts with DECLARE lines holding the two date values, so it
                // shows what @logDateTimeFrom and @logDateTimeTo held for the failing union. The
                // exception is then rethrown unchanged.
                var message = $"SQL Query failed: '\r\nDECLARE @logDateTimeFrom DATETIMEOFFSET(7) = '{searchParameters.From}'\r\n,@logDateTimeTo DATETIMEOFFSET(7) = '{searchParameters.To}'\r\n{unionSql}\r\n'";
                log.Error(message, e);
                throw;
            }
        }
        /// <summary>
        /// Do a search on the SearchParameters filters
        /// </summary>
        public List<FlowSearchResult.FlowSearchResultEvent> FlowSearch(SearchParameters searchParameters)
        {
            // Returns an empty list for a null or empty database list, the same guard every Flow
            // entry point uses.
            if (searchParameters.LogDatabases == null || searchParameters.LogDatabases.Count == 0)
            {
                return new List<FlowSearchResult.FlowSearchResultEvent>();
            }

            var helper = new FlowSearchHelper(connectionString, currentUser);
            DynamicParameters p = DefaultLogDateTimeParameters(searchParameters);
            // The page is 1-based. Page 3 with NumberOfItems 25 gives minRow 51 and maxRow 75, and
            // both bounds are inclusive in the BETWEEN below.
            int minRow = searchParameters.NumberOfItems * (searchParameters.Page - 1) + 1;
            int maxRow = minRow - 1 + searchParameters.NumberOfItems;
            int first;

            first = 0;
            var unionSql = "";
            foreach (var logDatabase in searchParameters.LogDatabases)
            {
                // CountType.None produces a DISTINCT list of event columns per database, tagged
                // with that database's id.
                var whereFilter = GetFlowSearchWhereFilter(searchParameters, helper, logDatabase, CountType.None);

                if (first == 0)
                {
                    unionSql = $"({whereFilter.ToString()})\r\n";
                }
                else
                {
                    unionSql = $"{unionSql}UNION\r\n({whereFilter.ToString()})";
                }
                first++;
            }

            // A missing or non-positive count falls back to 10: null gives 10, 0 gives 10, and 4
            // gives 4. The value caps how many search-field values and comments are joined per
            // event.
            var numberOfSearchFieldValues = defaultIfNull(searchParameters.NumberOfSearchFieldValues, 10);
            var numberOfEventComments = defaultIfNull(searchParameters.NumberOfEventComments, 10);

            // The final SELECT joins [SearchValues] and [EventComments], and this method does not
            // define them. Their CTE text must therefore come from these helper calls, and they
            // can refer to the [UniqueEventIds] CTE built just before them.
            var withSearchValues = helper.GetWithSearchValuesToDisplay(searchParameters.LogDatabases, searchParameters.SearchFieldsToDisplay);
            var withComments = helper.GetWithCommentsToDisplay(searchParameters.LogDatabases, searchParameters.EventCommentsToDisplay);
            //paging
            var sqlFilter = $";WITH [SearchResult] AS (SELECT ROW_NUMBER() OVER (ORDER BY [LogDateTime] DESC, [SequenceNo] DESC) AS [RowNumber], *";

            // [SearchResult] numbers the union rows newest first, with SequenceNo breaking ties on
            // equal LogDateTime, and the WHERE keeps only the requested window. ORDER BY RowNumber
            // keeps all joined rows of one event next to each other, which RawQuery_Select relies
            // on. [SFVC] counts every value per event and field, not only the first N, so a total
            // can be shown beside the capped list. The column order must match the splitOn list in
            // RawQuery_Select.
            sqlFilter += $" FROM ({ unionSql }) AS [IMLogs])\r\n" + 
                $",[UniqueEventIds] AS (SELECT DISTINCT [EventId], [LogDatabaseId] FROM [SearchResult])\r\n" +
                $"{withSearchValues}\r\n{withComments}\r\n\r\n" +
                $@"SELECT 
 [SR].[EventId]
,[SR].[LogDateTime]
,[SR].[SequenceNo]
,[SR].[AgentSourceId]
,[SR].[EventNumber]
,[SR].[LogText]
,[SR].[LogStatusId]
,[SR].[IsDeleted]
,[SR].[ServiceInstanceActivityId]
,[SR].[ServiceInstanceSequenceNo]
,[SR].[ProcessingMachineName]
,[SR].[ProcessName]
,[SR].[ProcessingModuleName]
,[SR].[ProcessingModuleType]
,[SR].[ProcessingTime]
,[SR].[ApplicationInterchangeId]
,[SR].[LocalInterchangeId]
,[SR].[EndPointURI]
,[SR].[EndPointName]
,[SR].[EndPointDirection]
,[SR].[EndPointId]
,[SR].[EventDirection]
,[SR].[MessageGuid]
,[SR].[NumberOfMessageBodies]
,[SR].[MessageTypeId]
,[SR].[OriginalMessageTypeName]
,[SR].[Size]
,[SR].[ProcessingState]
,[SR].[LogDatabaseId]
,[SFVC].[SearchFieldId]
,[SFVC].[TotalNumberOfValues]
,[SFV].[SearchFieldValueId]
,[SFV].[SearchFieldId]
,[SFV].[Value]
,[EC].[CommentId]
,[EC].[EventId]
,[EC].[Text]
,[EC].[CreatedBy]
,[EC].[Created]

FROM 
[SearchResult] SR

LEFT JOIN [SearchValues] SFV ON [SFV].[EventId] = [SR].[EventId] AND [SFV].[SearchValueNumber] BETWEEN 1 AND {numberOfSearchFieldValues}
LEFT JOIN (SELECT SFV.[EventId], SFV.[SearchFieldId], COUNT(1) AS [TotalNumberOfValues] FROM [SearchValues] AS [SFV] WITH (NOLOCK) GROUP BY [SFV].EventId, SFV.SearchFieldId) [SFVC] ON [SFVC].[EventId] = [SR].[EventId] AND [SFVC].SearchFieldId = [SFV].SearchFieldId
LEFT JOIN [EventComments] EC ON [EC].[EventId] = [SR].[EventId] AND [EC].[EventCommentNumber] BETWEEN 1 AND {numberOfEventComments}

WHERE [RowNumber] BETWEEN {minRow} AND {maxRow}
ORDER BY [SR].[RowNumber], [SFVC].[SearchFieldId], [SFV].[Value]
";
        try
            {
                // The rows are folded into one FlowSearchResultEvent per event, with its values,
                // value counts and comments attached.
                return RawQuery_Select(sqlFilter, p);
            }
            catch (Exception e)
            {
                // Only the per-database union is logged here, not the paging wrapper around it.
                var message = $"SQL Query failed: '\r\nDECLARE @logDateTimeFrom DATETIMEOFFSET(7) = '{searchParameters.From}'\r\n,@logDateTimeTo DATETIMEOFFSET(7) = '{searchParameters.To}'\r\n{unionSql}\r\n'";
                log.Error(message, e);
                throw;
            }
        }
        /// <summary>
        /// None lists event rows. Basic counts per database, or per group when group-by fields
        /// exist. GroupBy counts per group so the counts can be merged across databases.
        /// LazyGroupBy adds the first and last LogDateTime of each group.
        /// </summary>
        private enum CountType { None, Basic, GroupBy, LazyGroupBy }
        /// <summary>
        /// Builds the whole SELECT for one log database. The countType picks the column list, and
        /// the rest adds the FROM source, the helper's joins, the date range, the ID filters, the
        /// helper's extra filters and, when counting with group-by fields, a GROUP BY. The result
        /// is a StringBuilder that callers place inside parentheses or a CTE.
        /// </summary>
        private static StringBuilder GetFlowSearchWhereFilter(SearchParameters searchParameters, FlowSearchHelper helper, LogDatabase logDatabase, CountType countType)
        {
            var whereFilter = new StringBuilder();

            if (countType == CountType.None)
            {
                // The LogDatabaseId is written in as a literal so rows from different databases
                // stay apart after the UNION. DISTINCT collapses repeats of one event that the
                // LEFT JOINs added below can cause, for example an endpoint that belongs to
                // several transport contracts.
                whereFilter.Append($"SELECT DISTINCT {logDatabase.LogDatabaseId} AS [LogDatabaseId], " +
                                    $"E.[EventId]," +
                                    $"E.[LogDateTime]," +
                                    $"E.[SequenceNo]," +
                                    $"E.[AgentSourceId]," +
                                    $"E.[EventNumber]," +
                                    $"E.[LogText]," +
                                    $"E.[LogStatusId]," +
                                    $"E.[IsDeleted]," +
                                    $"E.[ServiceInstanceActivityId]," +
                                    $"E.[ServiceInstanceSequenceNo]," +
                                    $"E.[ProcessingMachineName]," +
                                    $"E.[ProcessName]," +
                                    $"E.[ProcessingModuleName]," +
                                    $"E.[ProcessingModuleType]," +
                                    $"E.[ProcessingTime]," +
                                    $"E.[ApplicationInterchangeId]," +
                                    $"E.[LocalInterchangeId]," +
                                    $"E.[EndPointURI]," +
                                    $"E.[EndPointName]," +
                                    $"E.[EndPointDirection]," +
                                    $"E.[EndPointId]," +
                                    $"E.[EventDirection]," +
                                    $"E.[MessageGuid]," +
                                    $"E.[NumberOfMessageBodies]," +
                                    $"E.[MessageTypeId]," +
                                    $"E.[OriginalMessageTypeName]," +
                                    $"E.[Size]," +
                                    $"E.[ProcessingState]" +
                                    "");
                if (searchParameters.GroupBy != null)
                {
                    int i = 0;
                    foreach (var gb in searchParameters.GroupBy)
                    {
                        // Adds one column per group-by field, named Value0, Value1 and so on in
                        // list order. FlowSearch_GroupBy ranks and partitions on these aliases, so
                        // their names and order must match its loop.
                        whereFilter.Append($", {helper.ConvertToDataType(gb)} AS [Value{i++}]");
                    }
                }
            }
            else if (countType == CountType.Basic)
            {
                if (searchParameters.GroupBy != null && searchParameters.GroupBy.Count > 0)
                {
                    // With group-by fields each group gets its own COUNT_BIG(1) row, so
                    // FlowSearchCount_GroupBy can count groups and take their minimum and maximum.
                    // Without them, DISTINCT EventId stops join repeats from inflating the count.
                    whereFilter.Append($"SELECT COUNT_BIG(1) [TotalNumberOfItemsAvailable], {logDatabase.LogDatabaseId} AS [LogDatabaseId]");
                }
                else
                {
                    whereFilter.Append($"SELECT COUNT_BIG(DISTINCT [E].[EventId]) AS [TotalNumberOfItemsAvailable], {logDatabase.LogDatabaseId} AS [LogDatabaseId]");
                }
            }
            else if (countType == CountType.GroupBy)
            {
                // This branch and the next iterate GroupBy directly, so GroupBy must be non-null
                // and non-empty when they are used. With no entries the text would start with
                // "SELECT ,".
                var i = 0;
                whereFilter.Append("SELECT ");
                foreach (var gb in searchParameters.GroupBy)
                {
                    if (i > 0) { whereFilter.Append(", "); }
                    whereFilter.Append($"{helper.ConvertToDataType(gb)} AS [Value{i++}]");
                }

                whereFilter.Append($", COUNT_BIG(1) AS [NumberOfEvents], {logDatabase.LogDatabaseId} AS [LogDatabaseId]");
            }
            else if (countType == CountType.LazyGroupBy)
            {
                var i = 0;
                whereFilter.Append("SELECT ");
                foreach (var gb in searchParameters.GroupBy)
                {
                    if (i > 0) { whereFilter.Append(", "); }
                    whereFilter.Append($"{helper.ConvertToDataType(gb)} AS [Value{i++}]");
                }

                whereFilter.Append($", {logDatabase.LogDatabaseId} AS [LogDatabaseId]");
                // First and last LogDateTime are kept per group so FlowSearch_LazyGroupBy can
                // merge them across databases with MIN and MAX.
                whereFilter.Append($", COUNT_BIG(1) AS [NumberOfEvents], MIN(E.[LogDateTime]) AS [FirstLogDateTime], MAX(E.[LogDateTime]) AS [LastLogDateTime]");
            }


            // The helper supplies the events source for this database and the joins that
            // search-field and comment filters need. They are appended before the WHERE that may
            // refer to them.
            whereFilter.Append($" FROM {helper.GetLogDatabase_Events(logDatabase)}");

            whereFilter.Append($"{helper.JoinSearchFields(logDatabase, searchParameters)}");
            whereFilter.Append($"{helper.JoinEventComment(logDatabase, searchParameters)}");

            if (searchParameters.TransportContracts != null && searchParameters.TransportContracts.Count > 0)
            {
                // TC only matches when the event's endpoint and its message type both belong to
                // the same contract. Together with the IN test on [TC] added below, these LEFT
                // JOINs act as a filter.
                whereFilter.Append($@"
LEFT JOIN [EndpointsInTransportContracts] AS [EPITC] WITH (NOLOCK) ON EPITC.[EndPointId] = [E].[EndPointId]
LEFT JOIN [MessageTypesInTransportContracts] AS [MTITC] WITH (NOLOCK) ON MTITC.[MessageTypeId] = [E].[MessageTypeId]
LEFT JOIN [TransportContracts] AS [TC] WITH (NOLOCK) ON TC.[TransportContractId] = EPITC.[TransportContractId] AND TC.[TransportContractId] = MTITC.[TransportContractId]");
            }

            // Both bounds are inclusive and bound as Dapper parameters, never written into the
            // text. DefaultLogDateTimeParameters may already have moved To to the last tick of its
            // second.
            whereFilter.Append($"\r\nWHERE [E].[LogDateTime] BETWEEN @logDateTimeFrom AND @logDateTimeTo");

            if (searchParameters.GroupBy != null)
            {
                //Exclude null values. group by handles now null values in several types but we cannot agreggate them correctly in the UI.
                foreach (var gb in searchParameters.GroupBy)
                {
                    // Appends the helper's condition for each group-by field, so rows whose
                    // grouping value is null are left out of every mode, including row listing.
                    whereFilter.Append(helper.ExcludeNullValues(gb));
                }
            }

            if (searchParameters.TransportContracts != null && searchParameters.TransportContracts.Count > 0)
            {
                // Sorting descending and then prepending each next element rebuilds the list in
                // ascending order: ids 5, 3 and 1 fold to "3,5" and then "1,3,5". Aggregate needs
                // at least one element, which the Count guard ensures. The same pattern repeats
                // for endpoints, message types and log agents.
                whereFilter.Append($" AND [TC].[TransportContractId] IN ({string.Join(",", searchParameters.TransportContracts.OrderByDescending(tc => tc.TransportContractId).Select(tc => tc.TransportContractId.ToString()).Aggregate((tc, next) => string.Format("{0},{1}", next, tc)))})");
            }

            if (searchParameters.EndPoints != null && searchParameters.EndPoints.Count > 0)
            {
                whereFilter.Append($" AND [E].[EndPointId] IN ({string.Join(",", searchParameters.EndPoints.OrderByDescending(ep => ep.EndPointId).Select(ep => ep.EndPointId.ToString()).Aggregate((ep, next) => string.Format("{0},{1}", next, ep)))})");
            }

            if (searchParameters.MessageTypes != null && searchParameters.MessageTypes.Count > 0)
            {
                whereFilter.Append($" AND [E].[MessageTypeId] IN ({string.Join(",", searchParameters.MessageTypes.OrderByDescending(mt => mt.MessageTypeId).Select(mt => mt.MessageTypeId.ToString()).Aggregate((mt, next) => string.Format("{0},{1}", next, mt)))})");
            }

            if (searchParameters.LogAgents != null && searchParameters.LogAgents.Count > 0)
            {
                whereFilter.Append($" AND [E].[AgentSourceId] IN ({string.Join(",", searchParameters.LogAgents.OrderByDescending(las => las.LogAgentValueId).Select(las => las.LogAgentValueId.ToString()).Aggregate((las, next) => string.Format("{0},{1}", next, las)))})");
            }

            // Any further conditions from the helper for this database are appended last, after
            // the fixed ID filters.
            whereFilter.Append(helper.AddWhereCauseFilters(searchParameters, logDatabase));

            // Only counting modes group. Row listing relies on DISTINCT instead. The GROUP BY
            // repeats the same ConvertToDataType expressions as the SELECT so SQL Server accepts
            // the grouped columns.
            if (countType != CountType.None && searchParameters.GroupBy != null && searchParameters.GroupBy.Count > 0)
            {
                whereFilter.Append($" GROUP BY ");
                var i = 0;
                foreach (var gb in searchParameters.GroupBy)
                {
                    if (i++ > 0) { whereFilter.Append(", "); }
                    whereFilter.Append($"{helper.ConvertToDataType(gb)}");
                }
            }

            return whereFilter;
        }

        /// <summary>
        /// Reports how many groups match and the largest and smallest group sizes. With one
        /// database that has hits, its own summary row is the answer. With several, a second query
        /// merges groups that share the same values across databases.
        /// </summary>
        public FlowSearchResult.FlowSearchCountGroupBy FlowSearchCount_GroupBy(SearchParameters searchParameters)
        {
            if (searchParameters.LogDatabases == null || searchParameters.LogDatabases.Count == 0)
            {
                return new FlowSearchResult.FlowSearchCountGroupBy
                {
                    TotalNumberOfItemsAvailable = 0,
                    SearchCountInLogDatabases = new List<FlowSearchResult.FlowSearchCountLogDatabaseGroupBy>()
                };
            }

            var retVal = new FlowSearchResult.FlowSearchCountGroupBy();
            DynamicParameters p = DefaultLogDateTimeParameters(searchParameters);
            var helper = new FlowSearchHelper(connectionString, currentUser);
            // Each database gets a CTE named GroupCount plus its id, which holds that database's
            // per-group counts. LogDatabaseId must have a value, and each id should appear once so
            // the CTE names differ.
            var unionGroupSql = ";WITH ";
            var unionSql = "";
            int first = 0;

            foreach (var logDatabase in searchParameters.LogDatabases)
            {
                var whereFilter = GetFlowSearchWhereFilter(searchParameters, helper, logDatabase, CountType.Basic);

                if (first == 0)
                {
                    unionGroupSql = $"{unionGroupSql} [GroupCount{logDatabase.LogDatabaseId.Value}] AS ({whereFilter.ToString()})\r\n";
                }
                else
                {
                    unionGroupSql = $"{unionGroupSql}, [GroupCount{logDatabase.LogDatabaseId.Value}] AS ({whereFilter.ToString()})\r\n";
                }
                first++;
            }
            first = 0;
            // One summary row per database: the number of groups (COUNT_BIG of the group rows),
            // their summed size, and the largest and smallest group. Database 7 with groups of 5
            // and 2 gives 2, 7, 5, 2 and 7.
            foreach (var logDatabase in searchParameters.LogDatabases)
            {
                var sql = $"SELECT COUNT_BIG(1) [TotalNumberOfGroupsAvailable], SUM([TotalNumberOfItemsAvailable]) [TotalNumberOfItemsAvailable], MAX([TotalNumberOfItemsAvailable]) [MaxNumberOfItemsPerGroup], MIN([TotalNumberOfItemsAvailable]) [MinNumberOfItemsPerGroup], [LogDatabaseId] FROM [GroupCount{logDatabase.LogDatabaseId.Value}] GROUP BY [LogDatabaseId]";
                if (first == 0)
                {
                    unionGroupSql = $"{unionGroupSql}\r\n({sql.ToString()})\r\n";
                }
                else
                {
                    unionGroupSql = $"{unionGroupSql}UNION\r\n({sql.ToString()})";
                }
                first++;
            }

            try
            {
                // Databases whose summed count is zero are dropped, so the Count checks below only
                // see databases with hits.
                var items = RawQuery_CountGroup(unionGroupSql, p);
                //VALRITO-6776 filter out databases with zero count.
                retVal.SearchCountInLogDatabases = items.Where(db => db.TotalNumberOfItemsAvailable > 0).ToList();
            }
            catch (Exception e)
            {
                var message = $"SQL Query failed: '\r\nDECLARE @logDateTimeFrom DATETIMEOFFSET(7) = '{searchParameters.From}'\r\n,@logDateTimeTo DATETIMEOFFSET(7) = '{searchParameters.To}'\r\n{unionGroupSql}\r\n'";
                log.Error(message, e);
                throw;
            }

            // If only one database has hits, its row already holds the final totals, because no
            // group can span databases.
            if (retVal.SearchCountInLogDatabases.Count == 1)
            {
                var total = retVal.SearchCountInLogDatabases.Single();
                retVal.TotalNumberOfGroupsAvailable = total.TotalNumberOfGroupsAvailable;
                retVal.TotalNumberOfItemsAvailable = total.TotalNumberOfItemsAvailable;
                retVal.MaxNumberOfItemsPerGroup = total.MaxNumberOfItemsPerGroup;
                retVal.MinNumberOfItemsPerGroup = total.MinNumberOfItemsPerGroup;
            }
            else if (retVal.SearchCountInLogDatabases.Count > 1)
            {
                first = 0;
                // The item total can simply be added up. Group counts cannot, because one group
                // value can occur in several databases.
                retVal.TotalNumberOfItemsAvailable = retVal.SearchCountInLogDatabases.Sum(db => db.TotalNumberOfItemsAvailable);
                // The merge query only reads databases that reported at least one group.
                foreach (var logDatabase in searchParameters.LogDatabases.Where(db => retVal.SearchCountInLogDatabases.Any(c => c.TotalNumberOfGroupsAvailable > 0 && c.LogDatabaseId == db.LogDatabaseId)))
                {
                    var whereFilter = GetFlowSearchWhereFilter(searchParameters, helper, logDatabase, CountType.GroupBy);
                    if (first == 0)
                    {
                        unionSql = $"({whereFilter.ToString()})\r\n";
                    }
                    else
                    {
                        unionSql = $"{unionSql}UNION\r\n({whereFilter.ToString()})";
                    }
                    first++;
                }

                // Builds "[Value0], [Value1], …" with one entry per group-by field. These are the
                // aliases the GroupBy pieces give their columns.
                var sb2 = new StringBuilder();
                for (int i = 0; i < searchParameters.GroupBy.Count; i++)
                {
                    if (i > 0) { sb2.Append(", "); }
                    sb2.Append($"[Value{i}]");
                }
                // Groups are regrouped by value across databases and their counts summed, and only
                // then counted. Database 1 with A:5 and B:2 plus database 2 with A:3 and C:4 gives
                // A:8, B:2 and C:4: three groups, largest 8, smallest 2.
                unionSql = $"SELECT COUNT_BIG(1) AS [TotalNumberOfGroupsAvailable], MAX([NumberOfEvents]) [MaxNumberOfItemsPerGroup], MIN([NumberOfEvents]) [MinNumberOfItemsPerGroup] FROM (SELECT {sb2.ToString()}, SUM([NumberOfEvents]) AS [NumberOfEvents] FROM ({unionSql}) AS [IMLogs] GROUP BY {sb2.ToString()}) AS [IMLogCount]";

                try
                {
                    // An aggregate without GROUP BY always returns exactly one row, so Single
                    // matches what the query yields.
                    var j = RawQuery_TotalGroupCount(unionSql, p).Single();
                    retVal.TotalNumberOfGroupsAvailable = j.TotalNumberOfGroupsAvailable;
                    retVal.MaxNumberOfItemsPerGroup = j.MaxNumberOfItemsPerGroup;
                    retVal.MinNumberOfItemsPerGroup = j.MinNumberOfItemsPerGroup;
                }
                catch (Exception e)
                {
                    var message = $"SQL Query failed: '\r\nDECLARE @logDateTimeFrom DATETIMEOFFSET(7) = '{searchParameters.From}'\r\n,@logDateTimeTo DATETIMEOFFSET(7) = '{searchParameters.To}'\r\n{unionSql}\r\n'";
                    log.Error(message, e);
                    throw;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Pages over groups, not events. Each result holds the group's values, event count and
        /// first and last LogDateTime, and its event list stays empty.
        /// </summary>
        public List<FlowSearchResult.FlowSearchResultLazyGroupBy> FlowSearch_LazyGroupBy(SearchParameters searchParameters)
        {
            if (searchParameters.LogDatabases == null || searchParameters.LogDatabases.Count == 0)
            {
                return new List<FlowSearchResult.FlowSearchResultLazyGroupBy>();
            }

            var helper = new FlowSearchHelper(connectionString, currentUser);
            DynamicParameters p = DefaultLogDateTimeParameters(searchParameters);
            // The window counts groups: page 2 with 10 items selects groups 11 to 20.
            int minRow = searchParameters.NumberOfItems * (searchParameters.Page - 1) + 1;
            int maxRow = minRow - 1 + searchParameters.NumberOfItems;
            int first;

            first = 0;
            var unionSql = "";
            foreach (var logDatabase in searchParameters.LogDatabases)
            {
                var whereFilter = GetFlowSearchWhereFilter(searchParameters, helper, logDatabase, CountType.LazyGroupBy);

                if (first == 0)
                {
                    unionSql = $"({whereFilter.ToString()})\r\n";
                }
                else
                {
                    unionSql = $"{unionSql}UNION\r\n({whereFilter.ToString()})";
                }
                first++;
            }
            var groupByCols = new StringBuilder();
            var groupByColAliases = new StringBuilder();
            int i = 0;
            // GroupBy must be non-null here. Two fields give "[Value0], [Value1]" for ranking and
            // ",CONVERT(VARCHAR(MAX),[Value0]) AS [Value0],CONVERT(VARCHAR(MAX),[Value1]) AS
            // [Value1]" for the output, so the values reach the string properties Value0 and
            // onward as text.
            foreach (var gb in searchParameters.GroupBy)
            {
                if (i > 0) { groupByCols.Append(", "); }
                groupByCols.Append($"[Value{i}]");
                groupByColAliases.Append($",CONVERT(VARCHAR(MAX),[Value{i}]) AS [Value{i}]");
                i++;
            }

            // DENSE_RANK gives equal value sets the same GroupNumber even when they come from
            // different databases. This lets the next CTE merge a group's per-database rows.
            var sqlFilter = $";WITH [SearchResult] AS (SELECT DENSE_RANK() OVER (ORDER BY {groupByCols.ToString()}) AS [GroupNumber], *";


            // SearchResultRows sums the event counts and takes MIN first and MAX last per group.
            // Groups are then numbered by their earliest event, latest first, and RowNumber
            // selects the page.
            sqlFilter += $" FROM ({ unionSql }) AS [IMLogs])\r\n" +
                        $", [SearchResultRows] AS (SELECT\r\n" +
                        $"[GroupNumber]\r\n" +
                        $"{groupByColAliases.ToString()}\r\n" +
                        $",SUM([NumberOfEvents]) AS [NumberOfEvents]\r\n" +
                        $",MIN([FirstLogDateTime]) AS [FirstLogDateTime]\r\n" +
                        $",MAX([LastLogDateTime]) AS [LastLogDateTime]\r\n" +
                        $",ROW_NUMBER() OVER (ORDER BY MIN([FirstLogDateTime]) DESC) AS [RowNumber]\r\n" +
                        $"FROM [SearchResult] GROUP BY [GroupNumber], {groupByCols.ToString()})\r\n" +
                        $@"SELECT [GroupNumber]{groupByColAliases.ToString()},[NumberOfEvents],[FirstLogDateTime],[LastLogDateTime]
FROM [SearchResultRows]
WHERE [RowNumber] BETWEEN {minRow} AND {maxRow}
ORDER BY [RowNumber]";

            try
            {
                // The query output is already merged and ordered by RowNumber, so this call only
                // turns each row into a group object.
                return RawQuery_LazyGroupBy(sqlFilter, p);
            }
            catch (Exception e)
            {
                // Unlike FlowSearch, the whole paged statement is logged here.
                var message = $"SQL Query failed: '\r\nDECLARE @logDateTimeFrom DATETIMEOFFSET(7) = '{searchParameters.From}'\r\n,@logDateTimeTo DATETIMEOFFSET(7) = '{searchParameters.To}'\r\n{sqlFilter}\r\n'";
                log.Error(message, e);
                throw;
            }
        }

        /// <summary>
        /// Pages over groups and returns every event of each group on the page, with values, value
        /// counts and comments. Groups are ordered by their earliest event, latest first, and
        /// events within a group run oldest first.
        /// </summary>
        public List<FlowSearchResult.FlowSearchResultGroupBy> FlowSearch_GroupBy(SearchParameters searchParameters)
        {
            if (searchParameters.LogDatabases == null || searchParameters.LogDatabases.Count == 0)
            {
                return new List<FlowSearchResult.FlowSearchResultGroupBy>();
            }

            var helper = new FlowSearchHelper(connectionString, currentUser);
            DynamicParameters p = DefaultLogDateTimeParameters(searchParameters);
            // The window applies to group numbers in SR2, not to event rows: page 1 with 5 items
            // returns all events of the first 5 groups.
            int minRow = searchParameters.NumberOfItems * (searchParameters.Page - 1) + 1;
            int maxRow = minRow - 1 + searchParameters.NumberOfItems;
            var numberOfSearchFieldValues = defaultIfNull(searchParameters.NumberOfSearchFieldValues, 10);
            var numberOfEventComments = defaultIfNull(searchParameters.NumberOfEventComments, 10);
            int first = 0;

            var unionSql = "";
            foreach (var logDatabase in searchParameters.LogDatabases)
            {
                var whereFilter = GetFlowSearchWhereFilter(searchParameters, helper, logDatabase, CountType.None);

                if (first == 0)
                {
                    unionSql = $"({whereFilter.ToString()})\r\n";
                }
                else
                {
                    unionSql = $"{unionSql}UNION\r\n({whereFilter.ToString()})";
                }
                first++;
            }

            var withSearchValues = helper.GetWithSearchValuesToDisplay(searchParameters.LogDatabases, searchParameters.SearchFieldsToDisplay);
            var withComments = helper.GetWithCommentsToDisplay(searchParameters.LogDatabases, searchParameters.EventCommentsToDisplay);

            var groupByCols = new StringBuilder();
            var groupByColAliases = new StringBuilder();
            var i = 0;
            // The loop assumes GroupBy is non-null. Each Value column is cast to VARCHAR(MAX) in
            // the output so it maps onto a string property.
            foreach (var gb in searchParameters.GroupBy)
            {
                if (i > 0) { groupByCols.Append(", "); }
                groupByCols.Append($"[Value{ i }]");
                groupByColAliases.Append($",CONVERT(VARCHAR(MAX),[SR].[Value{i}]) AS [Value{i}]\r\n");
                i++;
            }

            //paging
            var sqlFilter = $";WITH [SearchResult] AS (SELECT DENSE_RANK() OVER (ORDER BY {groupByCols.ToString()}) AS [GroupNumber], ROW_NUMBER() OVER (PARTITION BY {groupByCols.ToString()} ORDER BY [LogDateTime] ASC, [SequenceNo] ASC) AS [GroupRowNumber], *";

            // GroupRowNumber is 1 for each group's oldest event. SR2 keeps only those rows and
            // numbers them by time, latest first, which orders the groups. The INNER JOIN brings
            // back all events of the groups in the page. The outer ORDER BY keeps each group's
            // rows, and each event's rows within it, together, which RawQuery_GroupBy relies on.
            sqlFilter += $" FROM ({ unionSql }) AS [IMLogs])\r\n" +
                $",[UniqueEventIds] AS (SELECT DISTINCT [EventId], [LogDatabaseId] FROM [SearchResult])\r\n" +
                $"{withSearchValues}\r\n{withComments}\r\n\r\n" +
                $@"SELECT 
[SR].[GroupNumber]
{groupByColAliases.ToString()}
,[SR].[EventId]
,[SR].[LogDateTime]
,[SR].[SequenceNo]
,[SR].[AgentSourceId]
,[SR].[EventNumber]
,[SR].[LogText]
,[SR].[LogStatusId]
,[SR].[IsDeleted]
,[SR].[ServiceInstanceActivityId]
,[SR].[ServiceInstanceSequenceNo]
,[SR].[ProcessingMachineName]
,[SR].[ProcessName]
,[SR].[ProcessingModuleName]
,[SR].[ProcessingModuleType]
,[SR].[ProcessingTime]
,[SR].[ApplicationInterchangeId]
,[SR].[LocalInterchangeId]
,[SR].[EndPointURI]
,[SR].[EndPointName]
,[SR].[EndPointDirection]
,[SR].[EndPointId]
,[SR].[EventDirection]
,[SR].[MessageGuid]
,[SR].[NumberOfMessageBodies]
,[SR].[MessageTypeId]
,[SR].[OriginalMessageTypeName]
,[SR].[Size]
,[SR].[ProcessingState]
,[SR].[GroupRowNumber]
,[SR].[LogDatabaseId]
,[SFVC].[SearchFieldId]
,[SFVC].[TotalNumberOfValues]
,[SFV].[SearchFieldValueId]
,[SFV].[SearchFieldId]
,[SFV].[Value]
,[EC].[CommentId]
,[EC].[EventId]
,[EC].[Text]
,[EC].[CreatedBy]
,[EC].[Created]

FROM 
(SELECT [GroupNumber], ROW_NUMBER() OVER (ORDER BY [LogDateTime] DESC, [SequenceNo] DESC) AS [RowNumber] FROM [SearchResult] E WHERE [GroupRowNumber] = 1) AS [SR2]
INNER JOIN [SearchResult] AS [SR] ON [SR].[GroupNumber] = [SR2].[GroupNumber] AND [RowNumber] BETWEEN {minRow} AND {maxRow}

LEFT JOIN [SearchValues] SFV ON [SFV].[EventId] = [SR].[EventId] AND [SFV].[SearchValueNumber] BETWEEN 1 AND {numberOfSearchFieldValues}
LEFT JOIN (SELECT SFV.[EventId], SFV.[SearchFieldId], COUNT(1) AS [TotalNumberOfValues] FROM [SearchValues] AS [SFV] WITH (NOLOCK) GROUP BY [SFV].EventId, SFV.SearchFieldId) [SFVC] ON [SFVC].[EventId] = [SR].[EventId] AND [SFVC].SearchFieldId = [SFV].SearchFieldId
LEFT JOIN [EventComments] EC ON [EC].[EventId] = [SR].[EventId] AND [EC].[EventCommentNumber] BETWEEN 1 AND {numberOfEventComments}

ORDER BY [SR2].[RowNumber], SR.[LogDateTime], [SR].[SequenceNo], [SFVC].[SearchFieldId], [SFV].[Value]
        ";

            try
            {
                // Rows are folded into groups first and events second, and splitOn starts a new
                // object at EventId.
                return RawQuery_GroupBy(sqlFilter, p);
            }
            catch (Exception e)
            {
                var message = $"SQL Query failed: '\r\nDECLARE @logDateTimeFrom DATETIMEOFFSET(7) = '{searchParameters.From}'\r\n,@logDateTimeTo DATETIMEOFFSET(7) = '{searchParameters.To}'\r\n{sqlFilter}\r\n'";
                log.Error(message, e);
                throw;
            }
        }

        /// <summary>
        /// Builds the only bound parameters the Flow queries use. It also changes the caller's
        /// SearchParameters.To.
        /// </summary>
        private static DynamicParameters DefaultLogDateTimeParameters(SearchParameters searchParameters)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@logDateTimeFrom", searchParameters.From, DbType.DateTimeOffset);

            //If searchParameters.To does not have milliseconds (equals 0) then set the day to be Y-m-d.23:59:59.999.9 (QQQ: Careful when changing max resolution of logs! - See Model.Log.SequenceNumberGenerator - value in Tick seems to be the way forward)
            if (searchParameters.To.Millisecond == 0 && VALRITO.Libraries.Common.Generic.DateTimes.Microseconds(searchParameters.To) == 0 && VALRITO.Libraries.Common.Generic.DateTimes.Nanoseconds(searchParameters.To) == 0)
            {
                // A To with no sub-second part becomes the last tick of that second:
                // 12:00:00.0000000 plus 9,999,999 ticks is 12:00:00.9999999. Afterwards
                // Millisecond is 999, so a second call with the same object does not move it
                // again.
                searchParameters.To = searchParameters.To.AddTicks(9999999); //(9999999 ticks equals 999.9 milliseconds
            }

            p.Add("@logDateTimeTo", searchParameters.To, DbType.DateTimeOffset);
            return p;
        }
        #endregion

        /// <summary>
        /// Returns val only when it is present and above zero. Otherwise it returns def.
        /// </summary>
        private static int defaultIfNull(int? val, int def)
        {
            if (val.HasValue == true && val.Value > 0)
            {
                return val.Value;
            }

            return def;
        }

        /// <summary>
        /// Sends the search to a stored procedure as ready-made SQL fragments in string parameters.
        /// The date range, paging and ordering also go in as parameters, and the search-field ids
        /// to show go in as a comma list.
        /// </summary>
        public IEnumerable<SearchResult> GetAllTrackedMessageView(SearchData searchData, Model.Config.LogDatabase logDatabase, Guid correlationId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@logServerName", logDatabase.Server);
            parameters.Add("@logDBName", logDatabase.Database);
            parameters.Add("@fromDateTime", searchData.FromDate);
            parameters.Add("@toDateTime", searchData.ToDate);
            // Repository and log-agent filters travel separately. The filter and grouping parts
            // are joined with a space before they are sent.
            parameters.Add("@repositoryWherePart", GetRepositoryIdsForWhereClause(searchData));
            parameters.Add("@logAgentWherePart", GetLogAgentValueIdsForWhereClause(searchData.LogAgents));
            parameters.Add("@searchFieldsWherePart", string.Format("{0} {1}", searchData.FilterWherePart, GetGroupByWherePart(searchData)));
            parameters.Add("@eventWherePart", GetEventWherePart(searchData));
            parameters.Add("@joinPart", string.Format("{0} {1}", GetJoinPart(searchData, logDatabase.Server, logDatabase.Database), GetGroupByJoinPart(searchData, logDatabase.Server, logDatabase.Database)));
            parameters.Add("@searchFieldsToDisplay", GetSearchFieldsToDisplay(searchData.SearchFieldsToDisplay));
            parameters.Add("@orderBy", GetOrderByClause(searchData.OrderBy, searchData.GroupingByPart));
            parameters.Add("@numberOfItems", searchData.NumberOfItems);
            parameters.Add("@numberOfItemsOffset", searchData.NumberOfItemsOffset);
            parameters.Add("@page", searchData.Page);

            // Rebuilds each fragment with the same builder calls so the logged text matches what
            // was sent. The log line also carries a @print=1 argument that is not among the
            // parameters sent, and the line is formatted even when debug output is off.
            log.Debug(string.Format("{0} Log_Events_SelectBySearch "
                + "{1}"
                + "{2}"
                + "{3}"
                + "{4}"
                + "{5}",
                correlationId,
                string.Format("@logServerName='{0}', @logDBName='{1}',@fromDateTime='{2}', @toDateTime='{3}', ",
                    logDatabase.Server, logDatabase.Database, searchData.FromDate.ToString("u"), searchData.ToDate.ToString("u")),
                string.Format("@repositoryWherePart='{0}',@logAgentWherePart='{1}', ",
                    GetRepositoryIdsForWhereClause(searchData),
                    GetLogAgentValueIdsForWhereClause(searchData.LogAgents)),
                string.Format("@eventWherePart='{0}', @joinPart='{1}', @searchFieldsWherePart='{2}', ",
                    GetEventWherePart(searchData),
                    string.Format("{0} {1}", GetJoinPart(searchData, logDatabase.Server, logDatabase.Database), GetGroupByJoinPart(searchData, logDatabase.Server, logDatabase.Database)),
                    string.Format("{0} {1}", searchData.FilterWherePart, GetGroupByWherePart(searchData))
                    ),
               string.Format("@searchFieldsToDisplay='{0}', ", GetSearchFieldsToDisplay(searchData.SearchFieldsToDisplay)),
               string.Format("@orderBy='{0}', @numberOfItems='{1}', @numberOfItemsOffset='{2}', @page='{3}', @print=1",
                   GetOrderByClause(searchData.OrderBy, searchData.GroupingByPart),
                   searchData.NumberOfItems,
                   searchData.NumberOfItemsOffset,
                   searchData.Page)
                ));
            // Query merges the procedure's flat rows into one SearchResult per event.
            return Query("Log_Events_SelectBySearch", parameters);
        }

        private string GetSearchFieldsToDisplay(IList<Model.Config.SearchField> searchFields)
        {
            // Gives a comma list such as "4,9,12". Each SearchFieldId must have a value, and a
            // null list makes Select throw.
            return String.Join(",", searchFields.Select(sf => sf.SearchFieldId.Value.ToString()).ToArray());
        }

        private string GetEventWherePart(SearchData searchData)
        {
            // Each part either is empty or starts with " AND", so they can be concatenated in any
            // mix and appended after an existing condition.
            return string.Format("{0}{1}{2}{3}{4}",
                GetDirectionIdsForWhereClause(searchData.Directions),
                GetLogStatusCodeForWhereClause(searchData.LogStatusCodeOperator, searchData.LogStatusCodeId),
                GetLogTextForWhereClause(searchData.LogText),
                GetSeqNoForWhereClause(searchData.SequenceNo),
                GetProcessingStateForWhereClause(searchData.ProcessingState)
                );
        }

        /// <summary>
        /// Sends the same filter fragments as GetAllTrackedMessageView, but without display fields,
        /// ordering and paging, to the counting procedure.
        /// </summary>
        public long CountAllTrackedMessageView(SearchData searchData, Model.Config.LogDatabase logDatabase, Guid correlationId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@logServerName", logDatabase.Server);
            parameters.Add("@logDBName", logDatabase.Database);
            parameters.Add("@fromDateTime", searchData.FromDate);
            parameters.Add("@toDateTime", searchData.ToDate);
            parameters.Add("@repositoryWherePart", GetRepositoryIdsForWhereClause(searchData));
            parameters.Add("@logAgentWherePart", GetLogAgentValueIdsForWhereClause(searchData.LogAgents));
            parameters.Add("@searchFieldsWherePart", string.Format("{0} {1}", searchData.FilterWherePart, GetGroupByWherePart(searchData)));
            parameters.Add("@eventWherePart", GetEventWherePart(searchData));
            parameters.Add("@joinPart", string.Format("{0} {1}", GetJoinPart(searchData, logDatabase.Server, logDatabase.Database), GetGroupByJoinPart(searchData, logDatabase.Server, logDatabase.Database)));

            log.Debug(string.Format("{0} Log_Events_CountBySearch "
                + "{1}"
                + "{2}"
                + "{3}",
                correlationId,
                string.Format("@logServerName='{0}', @logDBName='{1}',@fromDateTime='{2}', @toDateTime='{3}', ", logDatabase.Server, logDatabase.Database, searchData.FromDate.ToString("u"), searchData.ToDate.ToString("u")),
                string.Format("@repositoryWherePart='{0}', @logAgentWherePart='{1}', @eventWherePart='{2}', ", GetRepositoryIdsForWhereClause(searchData), GetLogAgentValueIdsForWhereClause(searchData.LogAgents), GetEventWherePart(searchData)),
                string.Format(" @joinPart='{0}', @searchFieldsWherePart='{1}', @print=1",
                    string.Format("{0} {1}", GetJoinPart(searchData, logDatabase.Server, logDatabase.Database), GetGroupByJoinPart(searchData, logDatabase.Server, logDatabase.Database)),
                    string.Format("{0} {1}", searchData.FilterWherePart, GetGroupByWherePart(searchData))
                )
            ));

            // The counting itself is done by the base class's Count helper with this procedure
            // name.
            return Count(parameters, "Log_Events_CountBySearch");
        }

        /// <summary>
        /// Reads one event with its search fields and up to numberOfSearchFieldValues values per
        /// field. It returns null when the procedure yields no event row.
        /// </summary>
        public FlowEventDetailsEvent FlowEvent(Guid eventId, LogDatabase logDatabase, int numberOfSearchFieldValues)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@eventID", eventId);
            parameters.Add("@logServerName", logDatabase.Server);
            parameters.Add("@logDatabaseName", logDatabase.Database);
            parameters.Add("@numberOfSearchFieldValues", numberOfSearchFieldValues);
            var retVal = QueryFlowEvent("Log_Events_SelectByEventId", parameters).FirstOrDefault();
            // The id of the database the event was read from is set here after the rows are
            // merged. LogDatabaseId must have a value.
            if (retVal != null) { retVal.LogDatabaseId = logDatabase.LogDatabaseId.Value; }

            return retVal;
        }

        public List<FlowEventDetailsSearchFieldValue> FlowSearchFieldValues(FlowEventDetailsSearchFieldValueQueryParameters queryParameters)
        {
            // Both the list and the count start from the same event, field, database and filter
            // parameters. Only the list adds paging.
            DynamicParameters p = FlowSearchFieldValues_CreateDefaultSelectParameters(queryParameters);

            p.Add("@numberOfItems", queryParameters.NumberOfItems);
            p.Add("@page", queryParameters.Page);

            using (var connection = GetSqlConnection())
            {
                return connection.Query<FlowEventDetailsSearchFieldValue>("Log_SearchFieldValues_SelectByEventId", p, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        public int FlowSearchFieldValuesCount(FlowEventDetailsSearchFieldValueQueryParameters queryParameters)
        {
            DynamicParameters p = FlowSearchFieldValues_CreateDefaultSelectParameters(queryParameters);

            using (var connection = GetSqlConnection())
            {
                // First requires the count procedure to return at least one row, or it throws.
                return connection.Query<int>("Log_SearchFieldValues_CountByEventId", p, commandType: CommandType.StoredProcedure).First();
            }
        }

        private DynamicParameters FlowSearchFieldValues_CreateDefaultSelectParameters(FlowEventDetailsSearchFieldValueQueryParameters queryParameters)
        {
            var parameters = new DynamicParameters();

            //Params form both queries
            parameters.Add("@eventId", queryParameters.EventId);
            parameters.Add("@searchFieldId", queryParameters.SearchFieldId);
            parameters.Add("@logServerName", queryParameters.LogDatabase.Server);
            parameters.Add("@logDatabaseName", queryParameters.LogDatabase.Database);
            // A null filter is sent as an empty string, so the procedures always receive a
            // non-null @filter.
            parameters.Add("@filter", queryParameters.Filter ?? "");

            return parameters;
        }

        /// <summary>
        /// Joins the non-empty ID conditions with AND inside one "AND ( … )". Integrations 3 and 7
        /// with endpoint 2 give "AND (  I.[IntegrationId] IN (3, 7) AND  E.[EndPointId] IN (2) )".
        /// With no conditions it returns an empty string.
        /// </summary>
        private string GetRepositoryIdsForWhereClause(SearchData searchData)
        {
            var retVal = new List<string>
            {
                GetIntegrationIdsForWhereClause(searchData.Integrations),
                GetServiceIdsForWhereClause(searchData.Services),
                GetTransportContractIdsForWhereClause(searchData.TransportContracts),
                GetSystemIdsForWhereClause(searchData.Systems),
                GetMessageTypeIdsForWhereClause(searchData.MessageTypes),
                GetEndPointIdsForWhereClause(searchData.EndPoints)
            };

            retVal = retVal.Where(r => !string.IsNullOrEmpty(r)).ToList();
            return retVal.Count > 0 ? string.Format("AND ( {0} )", string.Join(" AND ", retVal)) : string.Empty;
        }

        /// <summary>
        /// The six ID helpers share one rule. A null list gives an empty string, entries with a
        /// null id are skipped, and if nothing remains the result is empty, so the text never
        /// contains "IN ()".
        /// </summary>
        private string GetIntegrationIdsForWhereClause(List<Model.Config.Integration> selectedIntegrations)
        {
            if (selectedIntegrations == null)
            {
                return string.Empty;
            }

            var integrations = string.Join(", ", selectedIntegrations.Where(s => s.IntegrationId != null).Select(s => s.IntegrationId.ToString()));
            return (integrations.Length == 0 ? string.Empty : string.Format(" I.[IntegrationId] IN ({0})", integrations));
        }

        private string GetSystemIdsForWhereClause(List<Model.Config.System> selectedSystems)
        {
            if (selectedSystems == null)
            {
                return string.Empty;
            }

            var systems = string.Join(", ", selectedSystems.Where(s => s.SystemId != null).Select(s => s.SystemId.ToString()));
            return (systems.Length == 0 ? string.Empty : string.Format(" SY.[SystemId] IN ({0})", systems));
        }

        private string GetTransportContractIdsForWhereClause(List<Model.Config.TransportContract> selectedTransportContract)
        {
            if (selectedTransportContract == null)
            {
                return string.Empty;
            }

            var transportContracts = string.Join(", ", selectedTransportContract.Where(s => s.TransportContractId != null).Select(s => s.TransportContractId.ToString()));
            return (transportContracts.Length == 0 ? string.Empty : string.Format(" TC.[TransportContractId] IN ({0})", transportContracts));
        }

        private string GetServiceIdsForWhereClause(List<Model.Config.Service> selectedServices)
        {
            if (selectedServices == null)
            {
                return string.Empty;
            }

            var services = string.Join(", ", selectedServices.Where(s => s.ServiceId != null).Select(s => s.ServiceId.ToString()));
            return (services.Length == 0 ? string.Empty : string.Format(" S.[ServiceId] IN ({0})", services));
        }

        private string GetMessageTypeIdsForWhereClause(List<Model.Config.MessageType> selectedMessageTypes)
        {
            if (selectedMessageTypes == null)
            {
                return string.Empty;
            }

            var messageTypes = string.Join(", ", selectedMessageTypes.Where(s => s.MessageTypeId != null).Select(s => s.MessageTypeId.ToString()));
            return (messageTypes.Length == 0 ? string.Empty : string.Format(" E.[MessageTypeId] IN ({0})", messageTypes));
        }

        private string GetEndPointIdsForWhereClause(List<Model.Config.EndPoint> selectedEndPoints)
        {
            if (selectedEndPoints == null)
            {
                return string.Empty;
            }

            var endPoints = string.Join(", ", selectedEndPoints.Where(s => s.EndPointId != null).Select(s => s.EndPointId.ToString()));
            return (endPoints.Length == 0 ? string.Empty : string.Format(" E.[EndPointId] IN ({0})", endPoints));
        }

        /// <summary>
        /// For exactly one direction, adds a join that keeps one event per LocalInterchangeId and
        /// EndPointId: the earliest for Request and Reply, and the latest for InternalRequest and
        /// InternalReply. Request-type directions filter on EndPointDirection 0 and reply-type
        /// directions on 1. searchData.FilterJoinPart is always appended after it.
        /// </summary>
        private string GetJoinPart(SearchData searchData, string serverName, string databaseName)
        {
            var joinPart = string.Empty;

            if (searchData.Directions.Count == 1)
            {
                if (searchData.Directions.First() == Direction.Request)
                {
                    // The dates are written with invariant culture as yyyy-MM-ddTHH:mm:ss.fff, so
                    // the text does not depend on the server's culture. The token
                    // @optimizedServerDatabaseName stays literal text inside this fragment.
                    joinPart = string.Format(" JOIN(SELECT [EventId],ROW_NUMBER()OVER(PARTITION BY [L],[EndPointId] ORDER BY [LogDateTime] ASC,[SequenceNo] ASC)RN FROM(SELECT [EventId],[EndPointId],[LogDateTime],[LocalInterchangeId]AS[L],[SequenceNo]FROM @optimizedServerDatabaseName.[dbo].[Events]WITH(NOLOCK) WHERE[EndPointDirection]={0} AND [LogDateTime] BETWEEN '{1}' AND '{2}')AS E2)AS E3 ON E3.RN=1 AND E3.EventId=E.EventId ",
                                            0, searchData.FromDate.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture), searchData.ToDate.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture));
                }
                else if (searchData.Directions.First() == Direction.InternalRequest)
                {
                    joinPart = string.Format(" JOIN(SELECT [EventId],ROW_NUMBER()OVER(PARTITION BY [L],[EndPointId] ORDER BY [LogDateTime] DESC,[SequenceNo] DESC)RN FROM(SELECT [EventId],[EndPointId],[LogDateTime],[LocalInterchangeId]AS[L],[SequenceNo]FROM @optimizedServerDatabaseName.[dbo].[Events]WITH(NOLOCK) WHERE[EndPointDirection]={0} AND [LogDateTime] BETWEEN '{1}' AND '{2}')AS E2)AS E3 ON E3.RN=1 AND E3.EventId=E.EventId ",
                                            0, searchData.FromDate.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture), searchData.ToDate.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture));
                }
                else if (searchData.Directions.First() == Direction.Reply)
                {
                    joinPart = string.Format(" JOIN(SELECT [EventId],ROW_NUMBER()OVER(PARTITION BY [L],[EndPointId] ORDER BY [LogDateTime] ASC,[SequenceNo] ASC)RN FROM(SELECT [EventId],[EndPointId],[LogDateTime],[LocalInterchangeId]AS[L],[SequenceNo]FROM @optimizedServerDatabaseName.[dbo].[Events]WITH(NOLOCK) WHERE[EndPointDirection]={0} AND [LogDateTime] BETWEEN '{1}' AND '{2}')AS E2)AS E3 ON E3.RN=1 AND E3.EventId=E.EventId ",
                                            1, searchData.FromDate.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture), searchData.ToDate.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture));
                }
                else if (searchData.Directions.First() == Direction.InternalReply)
                {
                    joinPart = string.Format(" JOIN(SELECT [EventId],ROW_NUMBER()OVER(PARTITION BY [L],[EndPointId] ORDER BY [LogDateTime] DESC,[SequenceNo] DESC)RN FROM(SELECT [EventId],[EndPointId],[LogDateTime],[LocalInterchangeId]AS[L],[SequenceNo]FROM @optimizedServerDatabaseName.[dbo].[Events]WITH(NOLOCK) WHERE[EndPointDirection]={0} AND [LogDateTime] BETWEEN '{1}' AND '{2}')AS E2)AS E3 ON E3.RN=1 AND E3.EventId=E.EventId ",
                                            1, searchData.FromDate.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture), searchData.ToDate.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture));
                }
            }

            // When the direction count is not one, only FilterJoinPart is returned, and the
            // direction filter is left to GetDirectionIdsForWhereClause.
            return string.Format("{0}{1}", joinPart, searchData.FilterJoinPart);
        }

        private string GetGroupByJoinPart(SearchData searchData, string serverName, string databaseName)
        {
            // Delegates to SearchData, passing the server and database names.
            return searchData.GroupingJoinPart(serverName, databaseName);
        }

        private string GetGroupByWherePart(SearchData searchData)
        {
            return searchData.GroupingWherePart();
        }

        /// <summary>
        /// Grouping order comes first. With groupOrderBy "X" and orderBy "Y" the result is "X,Y".
        /// With only "X" the newest-first tie-breakers are appended. With neither, events are
        /// ordered newest first, then by SequenceNo.
        /// </summary>
        private string GetOrderByClause(string orderBy, string groupOrderBy)
        {
            if (!string.IsNullOrWhiteSpace(orderBy) && !string.IsNullOrWhiteSpace(groupOrderBy))
            {
                return string.Format("{0},{1}", groupOrderBy, orderBy);
            }

            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                return orderBy;
            }

            if (!string.IsNullOrWhiteSpace(groupOrderBy))
            {
                return string.Format("{0},E.[LogDateTime] DESC,E.[SequenceNo] DESC", groupOrderBy);
            }

            return "E.[LogDateTime] DESC,E.[SequenceNo] DESC";
        }

        private string GetSeqNoForWhereClause(int? seqNo)
        {
            if (seqNo == null)
            {
                return string.Empty;
            }

            // For seqNo 42 this gives " AND E.[SequenceNo]=42 ". A null seqNo adds no condition.
            return string.Format(" AND E.[SequenceNo]={0} ", seqNo.Value.ToString());
        }

        private string GetProcessingStateForWhereClause(ProcessingState? processingState)
        {
            if (processingState == null)
            {
                return string.Empty;
            }

            // The enum is written as its integer value.
            return string.Format(" AND E.[ProcessingState]={0} ", ((int)processingState.Value).ToString());
        }

        private string GetLogStatusCodeForWhereClause(string logStatusOperator, long? logStatusCode)
        {
            if (logStatusCode == null)
            {
                return string.Empty;
            }

            // The operator is checked by GetComparisonOperator, so a status code with a null or
            // unknown operator throws ArgumentException rather than building a condition.
            return string.Format(" AND E.[LogStatusId]{0}{1}", GetComparisonOperator(logStatusOperator), logStatusCode.Value.ToString());
        }

        private static string GetComparisonOperator(string comparisonOperator)
        {
            // Surrounding spaces are trimmed first, so " >= " is accepted as ">=". Only the nine
            // listed T-SQL comparison operators pass.
            var op = (comparisonOperator ?? string.Empty).Trim();
            var comparisonOperators = new[] { "=", "<>", "!=", "<", ">", "<=", ">=", "!<", "!>" };
            if (!comparisonOperators.Contains(op))
            {
                throw new ArgumentException("Unsupported comparison operator.", nameof(comparisonOperator));
            }

            return op;
        }

        private string GetLogTextForWhereClause(string logText)
        {
            if (string.IsNullOrEmpty(logText))
            {
                return string.Empty;
            }

            // Single quotes are doubled, so "it's" becomes "LIKE '%it''s%'". Characters such as %
            // and _ in the text keep their LIKE meaning.
            return string.Format(" AND E.[LogText] LIKE '%{0}%' ", logText.Replace("'", "''"));
        }

        private string GetDirectionIdsForWhereClause(List<Direction> selectedDirections)
        {
            if (selectedDirections == null)
            {
                return string.Empty;
            }
            else if (selectedDirections.Count == 1)
            {
                // A single one of these four directions returns nothing here, because GetJoinPart
                // already restricts the direction with its join.
                if (selectedDirections.First() == Direction.Request || selectedDirections.First() == Direction.InternalRequest)
                {
                    return string.Empty;
                }
                else if (selectedDirections.First() == Direction.Reply || selectedDirections.First() == Direction.InternalReply)
                {
                    return string.Empty;
                }
            }

            string directions = string.Empty;

            // Each direction is written as its integer value. Two or more directions, or one that
            // matches none of the four above, give an IN list, and an empty list gives an empty
            // string.
            directions = string.Join(", ", selectedDirections.Select(s => ((int)s).ToString()));
            return (directions.Length == 0 ? string.Empty : string.Format(" AND E.[EndPointDirection] IN ({0})", directions));
        }

        /// <summary>
        /// Unlike the repository helpers, this fragment carries its own leading " AND". Log agents
        /// 4 and 9 give " AND LA.[LogAgentValueId] IN (4, 9)", and a null or empty list gives an
        /// empty string.
        /// </summary>
        private string GetLogAgentValueIdsForWhereClause(List<Model.Config.LogAgent> selectedLogAgents)
        {
            if (selectedLogAgents == null || selectedLogAgents.Count == 0)
            {
                return string.Empty;
            }

            string logAgents = string.Empty;

            foreach (var logAgent in selectedLogAgents)
            {
                if (logAgents.Length > 0 && !logAgents.EndsWith(","))
                {
                    logAgents += ", ";
                }

                logAgents += logAgent.LogAgentValueId.ToString();
            }

            return (logAgents.Length == 0 ? string.Empty : string.Format(" AND LA.[LogAgentValueId] IN ({0})", logAgents));
        }

        /// <summary>
        /// Merges the procedure's flat rows into one SearchResult per event. This only works if all
        /// rows of one event arrive next to each other, because a new object starts whenever the
        /// EventId changes. Related integrations, services, contracts and systems are deduplicated
        /// by id, and search-field values through a set that is reset per event.
        /// </summary>
        private List<SearchResult> Query(string procedureName, DynamicParameters p)
        {
            SearchResult current = null;
            List<SearchResult> searchResults = new List<SearchResult>();
            HashSet<Guid> searchFieldValueIds = new HashSet<Guid>();

            using (var connection = GetSqlConnection())
            {
                //Fancy trick to convert a our flat record set to a hierarchy of objects. 
                //Check: https://infernored.github.io/dapper/
                //De-multiplexing: http://www.infernored.com/dapper-docs/#Query-by-Splitting-on-selected-columns
                connection.Query<Model.Log.Event, MessageType, EndPoint, Model.Config.Integration, Model.Config.System, Service, Model.Config.Contract, LogAgent, LogStatusCode, SearchFieldValue, SearchResult>(
               procedureName, (e, mt, ep, i, sy, s, c, la, lsc, sfv) =>
               {
                   if (e != null)
                   {
                       // A row whose EventId matches the current event only adds related objects
                       // below. A change of EventId starts a new result with fresh lists and a
                       // fresh value-id set.
                       if (current == null || current.Event == null || current.Event.EventId != e.EventId)
                       {
                           searchFieldValueIds = new HashSet<Guid>();

                           current = new SearchResult
                           {
                               Event = e,
                               Integrations = new List<Model.Config.Integration>(),
                               Services = new List<Service>(),
                               Contracts = new List<Contract>(),
                               Systems = new List<Model.Config.System>()
                           };

                           if (e.MessageGuid != null)
                           {
                               current.MessageDataPart = new MessageDataPart(e.MessageGuid.Value);
                           }

                           current.SearchFieldValues = new List<SearchFieldValue>();

                           if (la != null)
                           {
                               current.LogAgent = la;
                           }
                           if (mt != null)
                           {
                               current.MessageType = mt;
                           }
                           if (ep != null)
                           {
                               current.EndPoint = ep;
                           }

                           if (lsc != null)
                           {
                               current.Event.LogStatusCode = lsc;
                           }

                           searchResults.Add(current);
                       }
                   }

                   //Add all the integtation objects to the SearchResult
                   if (i != null && !current.Integrations.Any(it => it.IntegrationId == i.IntegrationId))
                   {
                       // A LEFT JOIN miss reaches this map as null for that part, and the Any
                       // check keeps repeated rows from adding the same integration twice. The
                       // service, contract and system checks below work the same way.
                       current.Integrations.Add(i);
                   }
                   if (s != null && !current.Services.Any(s2 => s2.ServiceId == s.ServiceId))
                   {
                       current.Services.Add(s);
                   }
                   if (c != null && !current.Contracts.Any(c2 => c2.ContractId == c.ContractId))
                   {
                       current.Contracts.Add(c);
                   }
                   if (sy != null && !current.Systems.Any(s2 => s2.SystemId == sy.SystemId))
                   {
                       current.Systems.Add(sy);
                   }


                   // HashSet.Add returns false for an id already seen for this event, so a value
                   // repeated across joined rows is added once.
                   if (sfv != null && searchFieldValueIds.Add(sfv.SearchFieldValueId))
                   {
                       current.SearchFieldValues.Add(sfv);
                   }

                   return current;
               }, p, commandType: CommandType.StoredProcedure, splitOn: "MessageTypeId,EndpointId,IntegrationId,SystemId,ServiceId,ContractId,LogAgentId,LogStatusCodeId,SearchFieldValueId");
                // The map callback fills searchResults as a side effect, so this list, not
                // Dapper's return value, is the result.
                return searchResults;
            }
        }

        /// <summary>
        /// Builds events with their search fields and values. It needs rows ordered by event and
        /// then by search field, because a new object starts only when the EventId or SearchFieldId
        /// changes. The value-id set is reset with each new field.
        /// </summary>
        private List<FlowEventDetailsEvent> QueryFlowEvent(string procedureName, DynamicParameters p)
        {
            FlowEventDetailsEvent current = null;
            FlowEventDetailsSearchField currentSearchField = null;
            var searchResults = new List<FlowEventDetailsEvent>();
            HashSet<Guid> searchFieldValueIds = new HashSet<Guid>();

            using (var connection = GetSqlConnection())
            {
                //Fancy trick to convert a our flat record set to a hierarchy of objects. 
                //Check: https://infernored.github.io/dapper/
                //De-multiplexing: http://www.infernored.com/dapper-docs/#Query-by-Splitting-on-selected-columns
                connection.Query<FlowEventDetailsEvent, FlowEventDetailsSearchField, FlowEventDetailsSearchFieldValue, FlowEventDetailsEvent>(
               procedureName, (e, sf, sfv) =>
               {
                   if (e != null)
                   {
                       // A new event gets an empty field list and clears currentSearchField, so
                       // fields are never attached across events.
                       if (current == null || current.EventId != e.EventId)
                       {
                           current = e;
                           current.EventDetailsSearchFields = new List<FlowEventDetailsSearchField>();
                           searchResults.Add(current);
                           currentSearchField = null;
                       }
                   }

                   if (sf != null)
                   {
                       // A new SearchFieldId starts a field with an empty value list and a fresh
                       // set of value ids.
                       if (currentSearchField == null || sf.SearchFieldId != currentSearchField.SearchFieldId)
                       {
                           currentSearchField = sf;
                           currentSearchField.SearchFieldValues = new List<FlowEventDetailsSearchFieldValue>();
                           searchFieldValueIds = new HashSet<Guid>();
                           current.EventDetailsSearchFields.Add(sf);
                       }
                   }

                   // A value is only added to the field that is current and has the same
                   // SearchFieldId as this row's field part, and only once per value id.
                   if (currentSearchField != null && sfv != null && currentSearchField.SearchFieldId == sf.SearchFieldId && searchFieldValueIds.Add(sfv.SearchFieldValueId))
                   {
                       currentSearchField.SearchFieldValues.Add(sfv);
                   }

                   return current;
               }, p, commandType: CommandType.StoredProcedure, splitOn: "SearchFieldId,SearchFieldValueId");
                return searchResults;
            }
        }

        /// <summary>
        /// Reads the page of groups and turns it into results. Consecutive rows with the same
        /// GroupNumber are merged: their counts are added and the earliest first and latest last
        /// LogDateTime are kept.
        /// </summary>
        private List<FlowSearchResult.FlowSearchResultLazyGroupBy> RawQuery_LazyGroupBy(string sql, DynamicParameters p)
        {
            IEnumerable<FlowSearchResultGroupByValues> list;
            using (var connection = GetSqlConnection())
            {
                // buffered: true reads every row into memory before the using block closes the
                // connection. The foreach below runs after that.
                list = connection.Query<FlowSearchResultGroupByValues>(sql, p, commandType: CommandType.Text, buffered: true, commandTimeout: 300);
            }

            FlowSearchResult.FlowSearchResultLazyGroupBy currGroup = null;
            var retVal = new List<FlowSearchResult.FlowSearchResultLazyGroupBy>();
            foreach (var item in list)
            {
                // A new group is started only when GroupNumber changes from the previous row,
                // which the RowNumber order of the query keeps together.
                if (currGroup == null || currGroup.GroupNumber != item.GroupNumber)
                {
                    currGroup = new FlowSearchResult.FlowSearchResultLazyGroupBy
                    {
                        Events = new List<FlowSearchResult.FlowSearchResultGroupByEvent>(),
                        GroupNumber = item.GroupNumber,
                        Values = new List<string>(),
                        NumberOfEvents = item.NumberOfEvents,
                        FirstLogDateTime = item.FirstLogDateTime,
                        LastLogDateTime = item.LastLogDateTime,
                    };
                    retVal.Add(currGroup);

                    // Values are read only from Value0 to Value3, and the chain stops at the first
                    // null. A group therefore keeps at most four values, in field order.
                    if (item.Value0 != null)
                    {
                        currGroup.Values.Add(item.Value0);
                        if (item.Value1 != null)
                        {
                            currGroup.Values.Add(item.Value1);
                            if (item.Value2 != null)
                            {
                                currGroup.Values.Add(item.Value2);
                                if (item.Value3 != null)
                                {
                                    currGroup.Values.Add(item.Value3);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Rows merged into the same group combine their sizes and widen the time span:
                    // 5 events from 09:00 to 10:00 plus 3 from 08:30 to 09:30 give 8 events from
                    // 08:30 to 10:00.
                    currGroup.NumberOfEvents += item.NumberOfEvents;
                    if (currGroup.FirstLogDateTime > item.FirstLogDateTime)
                    {
                        currGroup.FirstLogDateTime = item.FirstLogDateTime;
                    }
                    if (currGroup.LastLogDateTime < item.LastLogDateTime)
                    {
                        currGroup.LastLogDateTime = item.LastLogDateTime;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Builds groups, then events within them, with each event's values, value counts and
        /// comments. It depends on the ORDER BY in FlowSearch_GroupBy to keep a group's rows, and
        /// an event's rows, together.
        /// </summary>
        private List<FlowSearchResult.FlowSearchResultGroupBy> RawQuery_GroupBy(string sql, DynamicParameters p)
        {
            FlowSearchResult.FlowSearchResultGroupBy currentGroup = null;
            FlowSearchResult.FlowSearchResultGroupByEvent current = null;
            List<FlowSearchResult.FlowSearchResultGroupBy> retVal = new List<FlowSearchResult.FlowSearchResultGroupBy>();
            HashSet<Guid> groupEventIds = new HashSet<Guid>();
            HashSet<Guid> eventSearchFieldValueIds = new HashSet<Guid>();
            HashSet<int> eventSearchFieldCountIds = new HashSet<int>();
            HashSet<Guid> commentIds = new HashSet<Guid>();

            using (var connection = GetSqlConnection())
            {
                //Fancy trick to convert a our flat record set to a hierarchy of objects. 
                //Check: https://infernored.github.io/dapper/
                //De-multiplexing: http://www.infernored.com/dapper-docs/#Query-by-Splitting-on-selected-columns
                connection.Query<FlowSearchResultGroupByValues, FlowSearchResult.FlowSearchResultGroupByEvent, FlowSearchResult.FlowSearchResultSearchFieldValuesCount, SearchFieldValue, Comment, FlowSearchResult.FlowSearchResultGroupBy>(
                sql, (g, e, sfvc, sfv, c) =>
                {
                    if (g != null)
                    {
                        // A change of GroupNumber starts a new group, copies up to four non-null
                        // values, and resets the event-id set for that group.
                        if (currentGroup == null || currentGroup.GroupNumber != g.GroupNumber)
                        {
                            currentGroup = new FlowSearchResult.FlowSearchResultGroupBy
                            {
                                Events = new List<FlowSearchResult.FlowSearchResultGroupByEvent>(),
                                GroupNumber = g.GroupNumber,
                                Values = new List<string>()
                            };

                            if (g.Value0 != null)
                            {
                                currentGroup.Values.Add(g.Value0);
                                if (g.Value1 != null)
                                {
                                    currentGroup.Values.Add(g.Value1);
                                    if (g.Value2 != null)
                                    {
                                        currentGroup.Values.Add(g.Value2);
                                        if (g.Value3 != null)
                                        {
                                            currentGroup.Values.Add(g.Value3);
                                        }
                                    }
                                }
                            }

                            retVal.Add(currentGroup);
                            groupEventIds = new HashSet<Guid>();
                        }
                    }
                    // Events are deduplicated per group, because the joins repeat an event on
                    // every value or comment row. The three per-event sets are reset so values,
                    // counts and comments are collected for that event only.
                    if (e != null && groupEventIds.Add(e.EventId))
                    {
                        current = e;
                        current.SearchFieldValues = new List<SearchFieldValue>();
                        current.SearchFieldValuesCount = new List<FlowSearchResult.FlowSearchResultSearchFieldValuesCount>();
                        current.Comments = new List<Comment>();

                        currentGroup.Events.Add(current);

                        eventSearchFieldValueIds = new HashSet<Guid>();
                        eventSearchFieldCountIds = new HashSet<int>();
                        commentIds = new HashSet<Guid>();
                    }

                    // Value counts are keyed by SearchFieldId because the count join repeats one
                    // count on every value row of that field.
                    if (sfv != null && eventSearchFieldValueIds.Add(sfv.SearchFieldValueId))
                    {
                        current.SearchFieldValues.Add(sfv);
                    }

                    if (sfvc != null && eventSearchFieldCountIds.Add(sfvc.SearchFieldId))
                    {
                        current.SearchFieldValuesCount.Add(sfvc);
                    }

                    if (c != null && commentIds.Add(c.CommentId))
                    {
                        current.Comments.Add(c);
                    }

                    return currentGroup;
                }, p, commandType: CommandType.Text, splitOn: "EventId,SearchFieldId,SearchFieldValueId,CommentId", buffered: true, commandTimeout: 300);
                return retVal;
            }
        }

        /// <summary>
        /// Folds the rows of FlowSearch into one event each, with deduplicated values, per-field
        /// value counts and comments. Rows of one event must arrive together, since later parts
        /// attach to whichever event came last.
        /// </summary>
        private List<FlowSearchResult.FlowSearchResultEvent> RawQuery_Select(string sql, DynamicParameters p)
        {
            FlowSearchResult.FlowSearchResultEvent current = null;
            List<FlowSearchResult.FlowSearchResultEvent> retVal = new List<FlowSearchResult.FlowSearchResultEvent>();
            HashSet<Guid> eventIds = new HashSet<Guid>();
            HashSet<Guid> eventSearchFieldValueIds = new HashSet<Guid>();
            HashSet<int> eventSearchFieldCountIds = new HashSet<int>();
            HashSet<Guid> commentIds = new HashSet<Guid>();

            using (var connection = GetSqlConnection())
            {
                //Fancy trick to convert a our flat record set to a hierarchy of objects. 
                //Check: https://infernored.github.io/dapper/
                //De-multiplexing: http://www.infernored.com/dapper-docs/#Query-by-Splitting-on-selected-columns
                connection.Query<FlowSearchResult.FlowSearchResultEvent, FlowSearchResult.FlowSearchResultSearchFieldValuesCount, SearchFieldValue, Comment, FlowSearchResult.FlowSearchResultEvent>(
                sql, (e, sfvc, sfv, c) =>
                {
                    // eventIds spans the whole result, so an event id seen before never creates a
                    // second entry. A new id resets the three per-event sets.
                    if (e != null && eventIds.Add(e.EventId))
                    {
                        current = e;
                        current.SearchFieldValues = new List<SearchFieldValue>();
                        current.SearchFieldValuesCount = new List<FlowSearchResult.FlowSearchResultSearchFieldValuesCount>();
                        current.Comments = new List<Comment>();
                        retVal.Add(current);

                        eventSearchFieldValueIds = new HashSet<Guid>();
                        eventSearchFieldCountIds = new HashSet<int>();
                        commentIds = new HashSet<Guid>();
                    }

                    if (sfv != null && eventSearchFieldValueIds.Add(sfv.SearchFieldValueId))
                    {
                        current.SearchFieldValues.Add(sfv);
                    }

                    if (sfvc != null && eventSearchFieldCountIds.Add(sfvc.SearchFieldId))
                    {
                        current.SearchFieldValuesCount.Add(sfvc);
                    }

                    if (c != null && commentIds.Add(c.CommentId))
                    {
                        current.Comments.Add(c);
                    }

                    // The map returns null because results are collected in retVal. buffered: true
                    // makes Dapper run this map for every row before Query returns, even though
                    // its return value is discarded.
                    return null;
                }, p, commandType: CommandType.Text, splitOn: "SearchFieldId,SearchFieldValueId,CommentId", buffered: true, commandTimeout: 300);
                return retVal;
            }
        }

        private List<FlowSearchResult.FlowSearchCountLogDatabase> RawQuery_Count(string sql, DynamicParameters p)
        {
            using (var connection = this.GetSqlConnection())
            {
                // Buffered with a 300-second timeout, like every text query here. Each union row
                // maps by column name onto one FlowSearchCountLogDatabase.
                return connection.Query<FlowSearchResult.FlowSearchCountLogDatabase>(sql, p, commandType: CommandType.Text, buffered: true, commandTimeout: 300).ToList();
            }

        }

        private List<FlowSearchResult.FlowSearchCountLogDatabaseGroupBy> RawQuery_CountGroup(string sql, DynamicParameters p)
        {
            using (var connection = this.GetSqlConnection())
            {
                // One row per database with hits, carrying group count, item total, largest and
                // smallest group, and LogDatabaseId.
                return connection.Query<FlowSearchResult.FlowSearchCountLogDatabaseGroupBy>(sql, p, commandType: CommandType.Text, buffered: true, commandTimeout: 300).ToList();
            }
        }

        private List<JustCount> RawQuery_TotalGroupCount(string sql, DynamicParameters p)
        {
            using (var connection = this.GetSqlConnection())
            {
                // The merge query returns a single aggregate row, which FlowSearchCount_GroupBy
                // reads with Single.
                return connection.Query<JustCount>(sql, p, commandType: CommandType.Text, buffered: true, commandTimeout: 300).ToList();
            }
        }
    }
}
