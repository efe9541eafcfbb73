/*
 * Writes audit log entries and searches them across several log databases. Writes go straight to
 * the log audit context. User and function lists are gathered from every available log database,
 * merged without duplicates and cached for five minutes. Counting and searching first choose log
 * databases, by date interval when From is set and otherwise all available ones, then query them
 * one at a time. GetBySearch builds one result page across databases, using
 * SearchCalculatePageAndOffset to recompute the page and size for each database. SQL error numbers
 * 208 and -2 become exceptions that name the failing database, and any other SqlException is
 * rethrown.
 */
using CYNOVIK.Libraries.Core.Exceptions;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Log;
using CYNOVIK.Libraries.Model.Api.v4.LogAuditSearch;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using System;
using LazyCache;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The Audit Manager Class.
    /// This is the class for business logic related to Audits.
    /// </summary>
    public class AuditManager : BaseManager
    {
        /// <summary>
        /// The connection string and user are kept so that each lookup can create its own
        /// LogDatabasesManager.
        /// </summary>
        private readonly string _connectionString;
        private readonly string _domainUser;
        /// <summary>
        /// One context serves every log database; the server and database are passed with each
        /// read, while writes go through Insert without them.
        /// </summary>
        private readonly LogAudits _logAuditsContext;

        public AuditManager(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
            _connectionString = connectionString;
            _domainUser = currentUser;

            _logAuditsContext = new LogAudits(connectionString, currentUser);
        }

        public void Save(string auditLogText, LogAuditLevel logAuditLevel)
        {
            _logAuditsContext.Insert(auditLogText, logAuditLevel);
        }

        public void Save(string source, string function, string operation, double duration, LogAuditLevel logAuditLevel)
        {
            // For example, ("Api", "GetX", "read", 12.5, level) produces "Api - GetX: read | Time
            // elapsed: 12.5 ms"; the duration is formatted with the current culture.
            string auditLogText = String.Format("{0} - {1}: {2} | Time elapsed: {3} ms", source, function, operation, duration);
            _logAuditsContext.Insert(auditLogText, logAuditLevel);
        }

        public void Save(string source, string function, string operation, Guid correlationId, double duration, LogAuditLevel logAuditLevel)
        {
            // Produces the same text as the overload above.
            string auditLogText = string.Format("{0} - {1}: {2} | Time elapsed: {3} ms", source, function, operation, duration);
            _logAuditsContext.Insert(auditLogText, logAuditLevel);
        }

        public void Save(LogAudit logAudit)
        {
            _logAuditsContext.Insert(logAudit);
        }

        public void Purge()
        {
            _logAuditsContext.Purge();
        }

        public List<string> GetUsers()
        {
            // The key is fixed, so the list is shared across calls and a new user appears only
            // after the five-minute expiry.
            return _cache.GetOrAdd("AuditManager_GetUsers",
                () =>
                {
                    return GetUsersInternal();
                },
                DateTimeOffset.Now.AddMinutes(5));
        }

        private List<string> GetUsersInternal()
        {
            LogDatabasesManager logDatabasesManager = new LogDatabasesManager(_connectionString, _domainUser);

            // Only log databases that IsAvailable accepts are queried, so an unavailable one is
            // skipped instead of failing the whole list.
            List<LogDatabase> logDatabases = logDatabasesManager.GetAll()
                .Where(lt => logDatabasesManager.IsAvailable(lt))
                .ToList();

            // The HashSet removes names that appear in several log databases; the order of the
            // returned list is not defined.
            HashSet<string> results = new HashSet<string>();
            foreach (LogDatabase logDatabase in logDatabases)
            {
                foreach (string result in _logAuditsContext.SelectUsers(logDatabase.Server, logDatabase.Database))
                {
                    results.Add(result);
                }
            }
            return results.ToList();
        }

        public List<string> GetFunctions()
        {
            // Same caching as GetUsers, under its own fixed key and also for five minutes.
            return _cache.GetOrAdd("AuditManager_GetFunctions",
                () =>
                {
                    return GetFunctionsInternal();
                },
                DateTimeOffset.Now.AddMinutes(5));
        }

        private List<string> GetFunctionsInternal()
        {
            LogDatabasesManager logDatabasesManager = new LogDatabasesManager(_connectionString, _domainUser);

            List<LogDatabase> logDatabases = logDatabasesManager.GetAll()
                .Where(lt => logDatabasesManager.IsAvailable(lt))
                .ToList();

            HashSet<string> results = new HashSet<string>();
            foreach (LogDatabase logDatabase in logDatabases)
            {
                foreach (string result in _logAuditsContext.SelectFunctions(logDatabase.Server, logDatabase.Database))
                {
                    results.Add(result);
                }
            }
            return results.ToList();
        }

        public int CountBySearch(LogAuditSearchJson searchJson)
        {
            IList<LogDatabase> logDatabases = GetLogDatabasesByDate(searchJson.From, searchJson.To);

            int count = 0;
            // Per-database counts are added together, so databases with 40, 0 and 25 matches give
            // 65. The first failing database ends the loop, and no partial count is returned.
            foreach (LogDatabase logDatabase in logDatabases)
            {
                try
                {
                    count = count + _logAuditsContext.CountBySearch(searchJson, logDatabase.Server, logDatabase.Database);
                }
                catch (SqlException ex)
                {
                    if (ex.Number == 208)
                    {
                        // 208 - Database selected may not exist or may not be valid
                        throw new InvalidOrUnavailableLogDatabaseException(logDatabase.Server, logDatabase.Database, ex);
                    }
                    else if (ex.Number == -2)
                    {
                        // -2 - SQL Timeout
                        throw new Exception(string.Format("Search failed due to a timeout querying the Log Database '{0}' on server '{1}'.", logDatabase.Database, logDatabase.Server), ex);
                    }
                    else
                    {
                        // A bare throw rethrows the original exception with its stack trace.
                        throw;
                    }
                }
            }
            return count;
        }

        public List<LogAudit> GetBySearch(LogAuditSearchJson searchJson)
        {
            IList<LogDatabase> logDatabases = GetLogDatabasesByDate(searchJson.From, searchJson.To);

            List<LogAudit> results = new List<LogAudit>();
            // The running sum of matches in the databases visited so far; it is compared with the
            // number of rows already collected.
            int totalNumberOfTrackedEvents = 0;
            // resultSize is the number of rows collected so far, and oldResultSize is that number
            // before the most recent batch was added.
            int resultSize = 0;
            int oldResultSize = 0;
            // NumberOfItemsTotalToCollect and PageTotal keep the page size and page the caller
            // asked for, while NumberOfItems and Page are rewritten for each database.
            SearchData searchData = new SearchData()
            {
                NumberOfItems = searchJson.NumberOfItems,
                Page = searchJson.Page,
                NumberOfItemsTotalToCollect = searchJson.NumberOfItems,
                NumberOfItemsOffset = 0,
                PageTotal = searchJson.Page
            };

            foreach (LogDatabase logDatabase in logDatabases)
            {
                try
                {
                    // Every database is counted, even after the page is full, so the running total
                    // covers all the databases visited.
                    int numberOfTrackedEvents = _logAuditsContext.CountBySearch(searchJson, logDatabase.Server, logDatabase.Database);
                    totalNumberOfTrackedEvents = totalNumberOfTrackedEvents + numberOfTrackedEvents;

                    // A database is queried only if it has matches and the page is still short of
                    // NumberOfItemsTotalToCollect. For a page of size 10, requesting page 2, with
                    // 15 matches in the first database and 20 in the second: the first database
                    // gives 5 rows, and the second is then asked for page 1 with size 5, which
                    // completes the 10.
                    if (numberOfTrackedEvents > 0 && resultSize < searchData.NumberOfItemsTotalToCollect && totalNumberOfTrackedEvents > oldResultSize)
                    {
                        //this is the last database from which to get results
                        //update search data in order to search the next database to get the right page and offset

                        searchData = SearchCalculatePageAndOffset(searchData, numberOfTrackedEvents, totalNumberOfTrackedEvents, resultSize);

                        // The filters come from searchJson, the page and its size from the
                        // recalculated searchData (the procedure takes no offset).
                        IList<LogAudit> searchedAudits = _logAuditsContext.SelectBySearch(searchJson, logDatabase.Server, logDatabase.Database, searchData.NumberOfItems, searchData.Page);

                        // A null batch is skipped and leaves both size counters unchanged.
                        if (searchedAudits != null)
                        {
                            results.AddRange(searchedAudits);
                            oldResultSize = resultSize;
                            resultSize = results.Count;
                        }
                    }
                }
                catch (SqlException ex)
                {
                    if (ex.Number == 208)
                    {
                        // 208 - Database selected may not exist or may not be valid
                        throw new InvalidOrUnavailableLogDatabaseException(logDatabase.Server, logDatabase.Database, ex);
                    }
                    else if (ex.Number == -2)
                    {
                        // -2 - SQL Timeout
                        throw new Exception(string.Format("Search failed due to a timeout querying the database '{0}' on server '{1}'.", logDatabase.Database, logDatabase.Server), ex);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Rewrites searchData for the next database. It starts from the caller's page, and when
        /// earlier databases hold matches it moves back by the number of pages they fill, never
        /// below page 1. It then shrinks the page size to the rows still missing.
        /// </summary>
        private SearchData SearchCalculatePageAndOffset(
            SearchData searchData,
            long numberOfTrackedEvents,
            long totalNumberOfTrackedEvents,
            long resultSize)
        {
            // Each call starts from no offset and the requested page, so values left over from the
            // previous database do not carry over.
            searchData.NumberOfItemsOffset = 0;
            searchData.Page = searchData.PageTotal;

            // The number of matches in the databases already passed; for the first database with
            // matches this is 0, and the requested page is used unchanged.
            long numberOfTrackedEventsInOldDatabases = totalNumberOfTrackedEvents - numberOfTrackedEvents;

            if (numberOfTrackedEventsInOldDatabases > 0)
            {
                //check if there is an offset
                if (numberOfTrackedEventsInOldDatabases < searchData.NumberOfItemsStart)
                {
                    if (numberOfTrackedEventsInOldDatabases % searchData.NumberOfItems > 0)
                    {
                        // With 15 earlier matches and a page size of 10, 15 % 10 = 5, which gives
                        // an offset of 10 - 5 = 5.
                        searchData.NumberOfItemsOffset = searchData.NumberOfItems - numberOfTrackedEventsInOldDatabases % searchData.NumberOfItems;
                    }
                }

                //calculates page based on number of results
                int numberOfNewPages = (int)Math.Ceiling((float)(searchData.NumberOfItemsOffset + numberOfTrackedEventsInOldDatabases) / (float)searchData.NumberOfItems);
                // In the example, ceil((offset + 15) / 10) is 2 whether the offset is 0 or 5, so
                // expectedPage is 2 - 2 = 0 and the page falls back to 1.
                long expectedPage = searchData.PageTotal - numberOfNewPages;
                if (expectedPage > 0)
                {
                    searchData.Page = expectedPage;
                }
                else
                {
                    searchData.Page = 1;
                }
            }

            //recalculates number of items
            searchData.NumberOfItems = searchData.NumberOfItemsTotalToCollect - resultSize;

            return searchData;
        }

        private IList<LogDatabase> GetLogDatabasesByDate(DateTimeOffset? fromDate, DateTimeOffset? toDate)
        {
            LogDatabasesManager logDatabasesManager = new LogDatabasesManager(_connectionString, _domainUser);

            IList<LogDatabase> allLogDatabases = new List<LogDatabase>();

            // With a From date, a missing To date means the current UTC time, and the interval
            // lookup picks the databases. Without a From date, every available log database is
            // searched.
            if (fromDate != null)
            {
                if (toDate == null)
                {
                    toDate = DateTime.UtcNow;
                }

                // .DateTime takes the clock time of each offset value and drops the offset itself.
                allLogDatabases = logDatabasesManager.SelectLogDatabasesInInterval(fromDate != null ? fromDate.Value.DateTime : DateTime.MinValue, toDate != null ? toDate.Value.DateTime : DateTime.MinValue, true);
            }
            else
            {
                allLogDatabases = logDatabasesManager.GetAll();

                //only get available Log Databases
                allLogDatabases = allLogDatabases.Where(lt => logDatabasesManager.IsAvailable(lt)).ToList();
            }

            return allLogDatabases;
        }
    }
}
