/*
 * Stores distributed notifications and searches them through one DistributedNotifications context.
 * Insert takes a correlation id and passes the context's nullable Guid back unchanged. A search is
 * split into a count call and a result call, and both take the same SearchParameters so that the
 * totals match the rows returned.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Log;
using CYNOVIK.Libraries.Model.Api.v4.NotificationSearchResult;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Model.Log.NotificationSearch;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The DistributedNotification Manager Class.
    /// This is the class for business logic related to DistributedNotifications.
    /// </summary>
    public class DistributedNotificationManager : BaseManager
    {
        /// <summary>
        /// Created once in the constructor and used by all three methods.
        /// </summary>
        readonly DistributedNotifications _distributedNotificationContext;

        public DistributedNotificationManager(string connectionString, string domainUser) 
            : base(connectionString, domainUser)
        {
            _distributedNotificationContext = new DistributedNotifications(connectionString, domainUser);
        }

        public Guid? Insert(DistributedNotification distributedNotification, Guid correlationId)
        {
            // The Guid? comes straight from the context; what a null value means is decided there.
            return _distributedNotificationContext.Insert(distributedNotification, correlationId);
        }

        public NotificationSearchCount NotificationSearchCount(SearchParameters searchParameters)
        {
            return _distributedNotificationContext.NotificationSearchCount(searchParameters);
        }

        /// <summary>
        /// Give this the same SearchParameters as NotificationSearchCount so that the count and the
        /// rows describe the same search.
        /// </summary>
        public List<NotificationSearchResultDistributedNotification> NotificationSearch(SearchParameters searchParameters)
        {
            return _distributedNotificationContext.NotificationSearch(searchParameters);
        }
    }
}
