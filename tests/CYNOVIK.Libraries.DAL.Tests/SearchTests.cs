/*
 * Calls the notification search and the flow search with an empty list of log databases, on a
 * connection string with no listener. Any attempt to reach a server would throw, so an empty
 * result shows the searches return before connecting.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.DAL.Log;
using CYNOVIK.Libraries.Model.Config;
using Xunit;

namespace CYNOVIK.Libraries.DAL.Tests
{
    /// <summary>
    /// Searches over no log database answer no rows without asking any server (none listens here).
    /// </summary>
    public class SearchTests
    {
        /// <summary>
        /// Connect Timeout=2 keeps a failed attempt short if a search does try to connect.
        /// </summary>
        private const string NoServer = "Server=127.0.0.1,1;Database=Gallerel;User Id=sa;Password=x;Connect Timeout=2;Enlist=false";

        [Fact]
        public void SearchesOverNoLogDatabaseReturnNoRows()
        {
            // The paging values are valid, so only the empty list of log databases decides the
            // result.
            var notifications = new Model.Log.NotificationSearch.SearchParameters { LogDatabases = new List<LogDatabase>(), NumberOfItems = 10, Page = 1 };
            Assert.Empty(new DistributedNotifications(NoServer, "tester").NotificationSearch(notifications));

            var flow = new Model.Log.Search.SearchParameters { LogDatabases = new List<LogDatabase>(), NumberOfItems = 10, Page = 1 };
            Assert.Empty(new LogSearch(NoServer, "tester").FlowSearch(flow));
        }
    }
}
