using System;
using LazyCache;
using System.Collections.Generic;
using System.Linq;

using CYNOVIK.Libraries.Core.Extensions;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Api.v4.LogDatabaseReport;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// This class is used to process the Log Databases at an Application Level
    /// </summary>
    public class LogDatabasesManager : BaseManager
    {
        private readonly LogDatabases logDatabasesContext;

        /// <summary>
        /// All cache keys of this class share the "LogDatabasesManager_" prefix so that
        /// InvalidateCache can drop them in one call; a new key without that prefix would survive a
        /// save or delete.
        /// </summary>
        private const string cacheKey_GetAll = "LogDatabasesManager_GetAll";
        private const string cacheKey_GetActive = "LogDatabasesManager_GetActive";
        private const string cacheKey_IsAvailable = "LogDatabasesManager_IsAvailable";

        public LogDatabasesManager(string connectionString, string domainUser)
            : base(connectionString, domainUser)
        {
            logDatabasesContext = new LogDatabases(connectionString, domainUser);
        }

        public List<LogDatabase> GetAll()
        {
            // The full list is cached for one minute, so changes made outside this manager can
            // take up to a minute to show in GetAll and in everything built on it.
            return _cache.GetOrAdd(cacheKey_GetAll, () => logDatabasesContext.SelectAll(), DateTimeOffset.Now.AddMinutes(1));
        }

        public List<LogDatabase> GetAll(int numberOfItems, int page, string filter, string orderBy = "")
        {
            return logDatabasesContext.SelectAll(numberOfItems, page, filter, orderBy); ;
        }

        public LogDatabase GetById(int logDatabaseId)
        {
            return logDatabasesContext.SelectById(logDatabaseId);
        }

        public LogDatabase GetArchiveTime(LogDatabase logDatabase)
        {
            return logDatabasesContext.SelectArchiveTime(logDatabase);
        }

        public virtual int CountAll(string filter)
        {
            return logDatabasesContext.CountAll(filter);
        }

        public List<KeyValuePair<string, string>> GetPropertiesForLogDatabase(LogDatabase logDatabase)
        {
            return logDatabasesContext.GetPropertiesForLogDatabase(logDatabase);
        }

        public LogDatabaseReport LogDatabaseReport(LogDatabase logDatabase)
        {
            return logDatabasesContext.GetLogDatabaseReport(logDatabase);
        }

        public List<LogDatabaseReportIndex> LogDatabaseReport_Indexes(LogDatabase logDatabase)
        {
            return logDatabasesContext.GetLogDatabaseReportIndexes(logDatabase);
        }

        public List<LogDatabaseReportBackup> LogDatabaseReport_Backups(LogDatabase logDatabase)
        {
            return logDatabasesContext.GetLogDatabaseReportBackups(logDatabase);
        }

        public LogDatabaseReportServer LogDatabaseReport_Server(LogDatabase logDatabase)
        {
            return logDatabasesContext.GetLogDatabaseReportServer(logDatabase);
        }

        public LogDatabaseReportInformation LogDatabaseReport_Information(LogDatabase logDatabase)
        {
            return logDatabasesContext.GetLogDatabaseReportInformation(logDatabase);
        }

        public List<LogDatabaseReportEventCount> LogDatabaseReport_EventCount(LogDatabase logDatabase)
        {
            return logDatabasesContext.GetLogDatabaseReportEventCount(logDatabase);
        }

        /// <summary>
        /// Save a Log Database in the database
        /// </summary>
        /// <param name="logDatabase">the log database to be saved</param>
        /// <param name="correlationId"></param>
        /// <returns>The saved log database</returns>
        public LogDatabase Save(LogDatabase logDatabase, Guid correlationId)
        {
            LogDatabase toRet;
            // A present LogDatabaseId means an existing row to update; only new log databases get
            // their dates filled from the archive time.
            if (logDatabase.LogDatabaseId.HasValue)
            {
                toRet = logDatabasesContext.Update(logDatabase, correlationId);
            }
            else
            {
                if (logDatabase.DatabaseProperties != null)
                {
                    // DatabaseProperties holds key/value pairs, so FirstOrDefault returns a
                    // default pair with a null Key when "Archive" is absent; that is why the Key
                    // is checked rather than the pair.
                    var archive = logDatabase.DatabaseProperties.FirstOrDefault(k => k.Key == "Archive");
                    if (archive.Key != null)
                    {
                        bool val;
                        // Only a value that parses as true takes the archive dates; a missing,
                        // unparsable or false value leaves StartDate and EndDate as given.
                        if (bool.TryParse(archive.Value, out val))
                        {
                            if (val)
                            {
                                var archiveLogDatabase = logDatabasesContext.SelectArchiveTime(logDatabase);
                                logDatabase.StartDate = archiveLogDatabase.StartDate;
                                logDatabase.EndDate = archiveLogDatabase.EndDate;
                            }
                        }
                    }
                }
                toRet = logDatabasesContext.Insert(logDatabase, correlationId);
            }

            // Runs after both insert and update so cached lists, the active database and
            // availability flags do not keep the old state.
            InvalidateCache();

            return toRet;
        }

        /// <summary>
        /// Delete a specific Log Database in the database
        /// </summary>
        /// <param name="logDatabaseId">the id of the log database to be deleted</param>
        /// <param name="correlationId"></param>
        public void Delete(int logDatabaseId, Guid? correlationId)
        {
            logDatabasesContext.Delete(logDatabaseId, correlationId);
            InvalidateCache();
        }

        public List<LogDatabase> SelectLogDatabasesInInterval(DateTime fromDate, DateTime toDate, bool onlyAvailable = false)
        {
            var toRet = new List<LogDatabase>();
            // Newest start first, so callers get the matching databases in descending StartDate
            // order.
            foreach (var logDb in GetAll().OrderByDescending(t => t.StartDate))
            {
                // A DateTime.MinValue EndDate marks an open-ended database. It matches when its
                // range overlaps the interval, when it started on or before fromDate, or when it
                // started strictly inside the interval. The other boundaries are exclusive.
                if ((logDb.EndDate > fromDate && logDb.StartDate < toDate) ||
                    (logDb.EndDate == DateTime.MinValue && logDb.StartDate <= fromDate) ||
                    (logDb.EndDate == DateTime.MinValue && fromDate < logDb.StartDate && logDb.StartDate < toDate))
                {
                    // The availability check runs only when onlyAvailable is set, because each
                    // check may reach the database server.
                    if (!onlyAvailable || IsAvailable(logDb))
                    {
                        toRet.Add(logDb);
                    }
                }
            }
            return toRet;
        }

        /// <summary>
        /// Select the active Log Database
        /// </summary>
        /// <returns></returns>
        public LogDatabase SelectActiveLogDatabase()
        {
            return _cache.GetOrAdd(cacheKey_GetActive, () => logDatabasesContext.SelectActive(), DateTimeOffset.Now.AddMinutes(1));
        }

        /// <summary>
        /// Select all no active Log Database
        /// </summary>
        /// <param name="includeReadOnly">Indicate if Read Only Log Databases should also be included</param>
        /// <returns></returns>
        public List<LogDatabase> SelectAllNoneActive(bool includeReadOnly)
        {
            return logDatabasesContext.SelectAllNoneActive(includeReadOnly);
        }

        public bool IsAvailable(LogDatabase logDatabase)
        {
            // Keyed by server and database, e.g. "LogDatabasesManager_IsAvailable_[srv1].[logs]",
            // so two entries pointing at the same database share one cached result.
            var key = cacheKey_IsAvailable + "_[" + logDatabase.Server + "].[" + logDatabase.Database + "]";
            // Cached only 20 seconds, so an outage or recovery shows up quickly without a check on
            // every call.
            return _cache.GetOrAdd(key, () => logDatabasesContext.CheckAvailability(logDatabase), DateTimeOffset.Now.AddSeconds(20));
        }

        public bool IsAvailableOnCreate(LogDatabase logDatabase)
        {
            return logDatabasesContext.CheckAvailabilityOnCreate(logDatabase);
        }

        public bool IsConsistent(LogDatabase logDatabase)
        {
            return logDatabasesContext.CheckConsistency(logDatabase);
        }

        public void Shrink(LogDatabase logDatabase)
        {
            logDatabasesContext.Shrink(logDatabase);
        }

        public int IndexesReorganize(LogDatabase logDatabase)
        {
            return logDatabasesContext.IndexesReorganize(logDatabase);
        }

        public int SizeInMegabyte(LogDatabase logDatabase)
        {
            return logDatabasesContext.SizeInMegabyte(logDatabase);
        }


        /// <summary>
        /// Get LogDatabase by Server and Name
        /// </summary>
        /// <param name="server"></param>
        /// <param name="databaseName"></param>
        /// <returns>Returns null when no LogDatabase matches</returns>
        public LogDatabase GetByServerAndName(string server, string databaseName)
        {
            // The match ignores case using the current culture. SingleOrDefault throws if more
            // than one cached entry matches, and it works on the cached list, so results can be up
            // to a minute old.
            return GetAll().SingleOrDefault(l => string.Compare(l.Server, server, StringComparison.CurrentCultureIgnoreCase) == 0 && string.Compare(l.Database, databaseName, StringComparison.CurrentCultureIgnoreCase) == 0);
        }

        /// <summary>
        /// Grants the access on the database
        /// </summary>
        /// <param name="logDatabase"></param>
        /// <param name="serviceUser"></param>
        /// <param name="role"></param>
        /// <param name="correlationId"></param>
        public void GrantServicesAccess(LogDatabase logDatabase, string serviceUser, string role, Guid correlationId)
        {
            logDatabasesContext.GrantServicesAccess(logDatabase, serviceUser, role, correlationId);
        }

        /// <summary>
        /// Determines whether [is server and database name available] [the specified server].
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="database">The database.</param>
        /// <returns>
        ///   <c>true</c> if [is server and database name available] [the specified server]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsServerAndDatabaseNameAvailable(string server, string database)
        {
            // True when no known log database uses this server and name; it uses the same cached
            // lookup.
            return GetByServerAndName(server, database) == null;
        }

        public void InvalidateCache()
        {
            _cache.Invalidate(new List<string>() { "LogDatabasesManager_" });
        }
    }
}
