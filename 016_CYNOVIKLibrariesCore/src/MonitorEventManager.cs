/*
 * Reads and writes monitor events that are spread over several log databases, through one
 * MonitorEvents context built in the constructor. The paged readers ask LogDatabasesManager for
 * the databases covering the date range and count matching events in each. They read rows only
 * from databases that hold part of the requested page, turning the global page into a local page
 * and skip count for each database. The count methods add up the per-database counts in the same
 * way. Writes go straight to the context, and SaveNowFromResource first builds the event from a
 * resource's current status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Log.MonitorSearch;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;

using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.DAL.Log;

namespace CYNOVIK.Libraries.Core
{
    public class MonitorEventManager
    {
        private readonly string connectionString;

        private readonly string domainUser;

        /// <summary>
        /// Created once and shared by every method; the per-database calls pass the server and
        /// database explicitly, so this one context serves every log database.
        /// </summary>
        private readonly MonitorEvents monitorEventsContext;

        public MonitorEventManager(string connectionString, string domainUser)
        {
            this.connectionString = connectionString;
            this.domainUser = domainUser;

            this.monitorEventsContext = new MonitorEvents(connectionString, domainUser);
        }


        /// <summary>
        /// Returns one page of events for a monitor view across all log databases in the interval.
        /// The loop never stops early, so totalNumberOfMonitorEvents ends as the sum of matches in
        /// every database, even after the page is full.
        /// </summary>
        public IList<MonitorEvent> GetByMonitorView(int monitorViewId, DateTime fromDate, DateTime toDate, int numberOfItems, int page, out int totalNumberOfMonitorEvents)
        {
            totalNumberOfMonitorEvents = 0;

            LogDatabasesManager logDatabasesManager = new LogDatabasesManager(connectionString, domainUser);
            // Global event positions depend on the order of this list, so paging is consistent
            // only while the order stays the same between calls.
            List<LogDatabase> logDatabases = logDatabasesManager.SelectLogDatabasesInInterval(fromDate, toDate, true);
            List<MonitorEvent> monitorEvents = new List<MonitorEvent>();

            // Number of events before the requested page across all databases; with 10 per page
            // and page 3 it is 20.
            int limitLow = (numberOfItems * (page - 1));
            int monitorViewItemsToSkip = 0;
            // The requested page and size are kept here because page and numberOfItems are
            // overwritten for each database below.
            int requestedPage = page;
            int requestedNumberOfItems = numberOfItems;

            foreach (LogDatabase logDatabase in logDatabases)
            {
                // Counted before the paging checks, which compare this database's range with the
                // events held by earlier databases.
                int itemCount = monitorEventsContext.CountByMonitorViewId(monitorViewId, fromDate, toDate, logDatabase.Server, logDatabase.Database);


                #region Pagination Skip logic
                // Fixes skip List<>index issue in Client.Services in Web
                if (totalNumberOfMonitorEvents > 0)
                {
                    // True only when the first event of the page lies inside this database.
                    // Example: 10 per page, page 3 (limitLow 20), earlier databases hold 15 events
                    // and this one 30, so 15 < 20 < 45.
                    if (totalNumberOfMonitorEvents < limitLow && limitLow < totalNumberOfMonitorEvents + itemCount)
                    {
                        if (totalNumberOfMonitorEvents % numberOfItems > 0)
                        {
                            // In that example 15 % 10 = 5, so the skip is 10 - 5 = 5: the first 5
                            // rows here are positions 15 to 19, which belong to page 2. Once set,
                            // the value is kept for later databases.
                            monitorViewItemsToSkip = numberOfItems - (totalNumberOfMonitorEvents % numberOfItems);
                        }
                    }

                    // Pages already filled by earlier databases, rounded up; ceil(15 / 10) = 2
                    // turns requested page 3 into local page 1. When earlier databases already
                    // reach past the requested page, the local page is clamped to 1.
                    int counting = (int)Math.Ceiling((float)totalNumberOfMonitorEvents / (float)numberOfItems);
                    if (requestedPage - counting > 0)
                    {
                        page = requestedPage - counting;
                    }
                    else
                    {
                        page = 1;
                    }
                }
                #endregion

                // Added only after the skip and page calculation, which must see the counts of
                // earlier databases only.
                totalNumberOfMonitorEvents += itemCount;

                // Rows are read only while the page is short, this database has matches, and the
                // running total has passed the start of the page. With limitLow 20, a first
                // database holding 15 events is counted but never read.
                if (monitorEvents.Count < requestedNumberOfItems && itemCount > 0 && totalNumberOfMonitorEvents > limitLow)
                {
                    if (numberOfItems > 0)
                    {
                        // Asks only for the rows still missing. With 10 per page and 5 already
                        // taken from an earlier database, this requests 5. Later iterations use
                        // this reduced value in their modulo and ceiling.
                        numberOfItems = requestedNumberOfItems - monitorEvents.Count;
                    }

                    List<MonitorEvent> monitorEventsPart = monitorEventsContext.SelectByMonitorViewId(monitorViewId, fromDate, toDate, logDatabase.Server, logDatabase.Database, numberOfItems, page, monitorViewItemsToSkip);
                    // A null part is ignored, and the loop goes on to the next database.
                    if (monitorEventsPart != null)
                    {
                        monitorEvents.AddRange(monitorEventsPart);
                    }
                }
            }

            return monitorEvents;
        }

        /// <summary>
        /// Counts all Monitor Events by MonitorView within interval
        /// </summary>
        /// <param name="monitorView"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <returns></returns>
        public int CountByMonitorView(MonitorView monitorView, DateTime fromDate, DateTime toDate)
        {
            // A new LogDatabasesManager is built on each call, with the same connection string and
            // user as the event context.
            LogDatabasesManager logDatabasesManager = new LogDatabasesManager(connectionString, domainUser);
            int totalNumberOfMonitorEvents = 0;

            List<LogDatabase> logDatabases = logDatabasesManager.SelectLogDatabasesInInterval(fromDate, toDate, true);

            foreach (LogDatabase logDatabase in logDatabases)
            {
                // Nullable .Value throws InvalidOperationException when the view has no
                // MonitorViewId.
                totalNumberOfMonitorEvents += monitorEventsContext.CountByMonitorViewId(monitorView.MonitorViewId.Value, fromDate, toDate, logDatabase.Server, logDatabase.Database);
            }

            return totalNumberOfMonitorEvents;
        }

        public void DeleteOldMonitorEvents(LogDatabase logDatabase, Guid correlationId)
        {
            // Deletion is limited to the single log database passed in; the correlation id is
            // handed on unchanged.
            monitorEventsContext.DeleteOldMonitorEvents(logDatabase.Server, logDatabase.Database, correlationId);
        }

        public void Save(MonitorEvent monitorEvent)
        {
            // Stores the event as given, without the resource checks that SaveNowFromResource
            // applies.
            monitorEventsContext.InsertEvent(monitorEvent);
        }


        /// <summary>
        /// Builds an event stamped with the current UTC time from the resource's status, error code
        /// and log text, then stores it.
        /// </summary>
        public void SaveNowFromResource(Resource resource)
        {
            if (resource == null)
            {
                throw new NullReferenceException("Resource must not be null to allow logging of Monitor Event!");
            }

            // Rejects a missing id as well as zero or negative ids, so only resources with a
            // positive id can be logged.
            if (!resource.ResourceId.HasValue || (resource.ResourceId.HasValue && resource.ResourceId.Value <= 0))
            {
                throw new Exception("Resource must have a ResourceId set to allow logging of Monitor Event!");
            }

            MonitorEvent monitorEvent = new MonitorEvent();
            monitorEvent.LogDateTime = DateTime.UtcNow;
            monitorEvent.Resource = resource;
            monitorEvent.StatusCode = resource.StatusCode;
            monitorEvent.ErrorCode = resource.ErrorCode;

            // This assignment also changes the caller's resource object, not only the event: a
            // null LogText becomes an empty string on the resource itself.
            if (resource.LogText == null) resource.LogText = String.Empty;
            monitorEvent.LogText = resource.LogText;

            // An expected status is recorded only when it differs from the actual one. For
            // example, actual and expected both equal gives null; actual different from expected
            // stores the expected value.
            monitorEvent.ExpectedStatusCode = resource.StatusCode != resource.ExpectedStatusCode ? resource.ExpectedStatusCode : (MonitorStatusCode?)null;

            monitorEventsContext.InsertEvent(monitorEvent);
        }

        /// <summary>
        /// Gets monitor event by resource id within interval, sliced.
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <param name="numberOfItems">10 = 10 monitor events is shown per page</param>
        /// <param name="page">1 = first page, 2 = second page etc.</param>
        /// <param name="totalNumberOfMonitorEvents"></param>
        /// <returns></returns>
        public List<MonitorEvent> GetByResourceId(int resourceId, DateTime fromDate, DateTime toDate, int numberOfItems, int page, out int totalNumberOfMonitorEvents)
        {
            // Uses the same paging scheme as GetByMonitorView, but counts and selects by resource
            // id instead of monitor view id. The worked numbers there apply here unchanged.
            totalNumberOfMonitorEvents = 0;

            LogDatabasesManager logDatabasesManager = new LogDatabasesManager(connectionString, domainUser);
            List<LogDatabase> logDatabases = logDatabasesManager.SelectLogDatabasesInInterval(fromDate, toDate, true);
            List<MonitorEvent> monitorEvents = new List<MonitorEvent>();

            int limitLow = (numberOfItems * (page - 1));
            int monitorViewItemsToSkip = 0;
            int requestedPage = page;
            int requestedNumberOfItems = numberOfItems;

            foreach (LogDatabase logDatabase in logDatabases)
            {
                int itemCount = monitorEventsContext.CountByResourceId(resourceId, fromDate, toDate, logDatabase.Server, logDatabase.Database);

                #region Pagination Skip logic
                // Fixes skip List<>index issue in Client.Services in Web
                if (totalNumberOfMonitorEvents > 0)
                {
                    if (totalNumberOfMonitorEvents < limitLow && limitLow < totalNumberOfMonitorEvents + itemCount)
                    {
                        if (totalNumberOfMonitorEvents % numberOfItems > 0)
                        {
                            monitorViewItemsToSkip = numberOfItems - (totalNumberOfMonitorEvents % numberOfItems);
                        }
                    }

                    int counting = (int)Math.Ceiling((float)totalNumberOfMonitorEvents / (float)numberOfItems);
                    if (requestedPage - counting > 0)
                    {
                        page = requestedPage - counting;
                    }
                    else
                    {
                        page = 1;
                    }
                }
                #endregion

                totalNumberOfMonitorEvents += itemCount;

                if (monitorEvents.Count < requestedNumberOfItems && itemCount > 0 && totalNumberOfMonitorEvents > limitLow)
                {
                    if (numberOfItems > 0)
                    {
                        numberOfItems = requestedNumberOfItems - monitorEvents.Count;
                    }

                    // The local size, page and skip worked out above tell SelectByResourceId which
                    // slice of this database to return.
                    List<MonitorEvent> monitorEventsPart = monitorEventsContext.SelectByResourceId(resourceId, fromDate, toDate, logDatabase.Server, logDatabase.Database, numberOfItems, page, monitorViewItemsToSkip);
                    if (monitorEventsPart != null)
                    {
                        monitorEvents.AddRange(monitorEventsPart);
                    }
                }
            }

            return monitorEvents;
        }

        /// <summary>
        /// Counts all Monitor Events within interval
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <returns>Counts all Monitor Events within interval</returns>
        public int CountByResourceId(int resourceId, DateTime fromDate, DateTime toDate)
        {
            LogDatabasesManager logDatabasesManager = new LogDatabasesManager(connectionString, domainUser);
            int totalNumberOfMonitorEvents = 0;

            List<LogDatabase> logDatabases = logDatabasesManager.SelectLogDatabasesInInterval(fromDate, toDate, true);

            foreach (LogDatabase logDatabase in logDatabases)
            {
                // Sums the per-database counts; with no log databases in the interval the result
                // is 0.
                totalNumberOfMonitorEvents += monitorEventsContext.CountByResourceId(resourceId, fromDate, toDate, logDatabase.Server, logDatabase.Database);
            }

            return totalNumberOfMonitorEvents;
        }

        public List<Model.Log.MonitorSearch.SearchResources> MonitorSearchResources(Model.Log.MonitorSearch.SearchParameters searchParameters, int monitorViewId)
        {
            // The search methods go straight to the context, without the per-log-database loop the
            // paged readers use.
            return monitorEventsContext.MonitorSearchResources(searchParameters, monitorViewId);
        }

        public Model.Api.v4.MonitorSearchResult.MonitorSearchCount MonitorSearchCount(Model.Log.MonitorSearch.SearchParameters searchParameters)
        {
            return monitorEventsContext.MonitorSearchCount(searchParameters);
        }

        public List<Model.Api.v4.MonitorSearchResult.MonitorSearchResultEvent> MonitorSearch(Model.Log.MonitorSearch.SearchParameters searchParameters, int monitorViewId)
        {
            return monitorEventsContext.MonitorSearch(searchParameters, monitorViewId);
        }
    }
}
