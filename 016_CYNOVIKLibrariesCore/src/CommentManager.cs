using System;
using LazyCache;
using System.Collections.Generic;
using CYNOVIK.Libraries.Core.Extensions;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Log;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The Comment Manager Class.
    /// This is the class for business logic related to Comments.
    /// </summary>
    public class CommentManager : BaseManager
    {
        readonly Comments commentContext;
        readonly LogDatabasesManager logDatabasesManager;

        public CommentManager(string connectionString, string domainUser)
            : base(connectionString, domainUser)
        {
            commentContext = new Comments(connectionString, domainUser);
            logDatabasesManager = new LogDatabasesManager(connectionString, domainUser);
        }

        /// <summary>
        /// Get all Comments by Id.
        /// </summary>
        /// <param name="eventId">Event Id of the comments.</param>
        /// <returns>A List of Comment.</returns>
        public List<Comment> SelectAllByEventId(Guid eventId, int logDatabaseId)
        {
            // The key includes both the database and the event, so comments from different log
            // databases never share an entry.
            string cacheKey_SelectAllByEventId = string.Format("CommentManager_SelectAllByEventId_{0}_{1}", logDatabaseId, eventId);
            return _cache.GetOrAdd(cacheKey_SelectAllByEventId,
                () =>
                {
                    return SelectAllByEventIdFromDatabase(eventId, logDatabaseId);
                },
                DateTimeOffset.Now.AddSeconds(60));
        }

        /// <summary>
        /// Assumes logDatabaseId exists, because a null result fails when Server is read.
        /// </summary>
        private List<Comment> SelectAllByEventIdFromDatabase(Guid eventId, int logDatabaseId)
        {
            var logDatabase = logDatabasesManager.GetById(logDatabaseId);

            return commentContext.SelectAllByEventId(eventId, logDatabase.Server, logDatabase.Database);
        }

        /// <summary>
        /// Creates comment into database.
        /// </summary>
        /// <param name="comment">Comment Model.</param>
        /// <returns>The created comment.</returns>
        public Comment Insert(Comment comment, int logDatabaseId)
        {
            // Looks up the database by id for each insert, and an unknown id fails before anything
            // is written.
            var logDatabase = logDatabasesManager.GetById(logDatabaseId);
            commentContext.Insert(comment, logDatabase.Server, logDatabase.Database);

            // This must build the same key as SelectAllByEventId, or the stale list stays cached.
            string cacheKey_SelectAllByEventId = string.Format("CommentManager_SelectAllByEventId_{0}_{1}", logDatabaseId, comment.EventId);

            //Remove the cache for this comment
            _cache.Remove(cacheKey_SelectAllByEventId);

            return comment;
        }
    }
}
