/*
 * Serves message encodings from the _cache inherited from BaseManager, falling back to a
 * MessageEncodings context on a miss. Each read builds a key from its arguments and calls GetOrAdd
 * with a five-minute absolute expiry. Save writes to the database, invalidates the count and list
 * keys, and then stores the saved item under its GetById key, so a read right after a save sees
 * the new state.
 */
using VALRITO.Libraries.Common;
using CYNOVIK.Libraries.Core.Extensions;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using System;
using LazyCache;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace CYNOVIK.Libraries.Core
{
    public class MessageEncodingManager : BaseManager
    {
        #region Constructors

        private readonly MessageEncodings messageEncodingContext;

        public MessageEncodingManager(string databaseConnectionString, string currentUser)
            : base(databaseConnectionString, currentUser)
        {
            messageEncodingContext = new MessageEncodings(databaseConnectionString, currentUser);
        }

        #endregion

        #region Public methods

        public int CountAll(bool includeDeleted, string filter = "")
        {
            // A null filter turns into an empty segment. For example, CountAll(true, null) uses
            // the key "MessageEncodingManager_CountAll_True_".
            string key = string.Format("MessageEncodingManager_CountAll_{0}_{1}", includeDeleted, filter ?? "");

            return _cache.GetOrAdd(key, () =>
            {
                return messageEncodingContext.CountAll(includeDeleted, filter);
            }, DateTimeOffset.Now.AddMinutes(5));
        }

        public List<MessageEncoding> GetAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            // Every argument is part of the key, so each page, filter and order is cached on its
            // own. For example, GetAll(false, 20, 2, "abc", null) gives
            // "MessageEncodingManager_GetAll_False_20_2_abc_".
            string key = string.Format("MessageEncodingManager_GetAll_{0}_{1}_{2}_{3}_{4}", includeDeleted, numberOfItems, page, filter ?? "", orderBy ?? "");

            return _cache.GetOrAdd(key, () =>
            {
                return messageEncodingContext.SelectAll(includeDeleted, numberOfItems, page, filter, orderBy);
            }, DateTimeOffset.Now.AddMinutes(5));
        }

        public MessageEncoding GetById(int messageEncodingId)
        {
            string key = $"MessageEncodingManager_GetById_{messageEncodingId}";

            // On a miss the database is queried and the result is cached for five minutes from
            // now.
            return _cache.GetOrAdd(key, () =>
            {
                return messageEncodingContext.SelectById(messageEncodingId);
            }, DateTimeOffset.Now.AddMinutes(5));
        }

        public MessageEncoding Save(MessageEncoding messageEncoding, Guid correlationId)
        {
            if (messageEncoding.MessageEncodingId.HasValue)
            {
                messageEncoding = messageEncodingContext.Update(messageEncoding, correlationId);
            }
            else
            {
                // Insert must return an encoding with its new id, because that id is read below to
                // build the cache key.
                messageEncoding = messageEncodingContext.Insert(messageEncoding, correlationId);
            }

            //Invalidate individual cache keys
            _cache.Invalidate(new List<string>() { "MessageEncodingManager_CountAll", "MessageEncodingManager_GetAll" });

            //Replace cache with updated list item
            int messageEncodingId = messageEncoding.MessageEncodingId.Value;
            string key = $"MessageEncodingManager_GetById_{messageEncodingId}";
            // Adding the saved item means the next GetById is answered from cache without another
            // database read.
            _cache.Add(key, messageEncoding);

            return messageEncoding;
        }

        #endregion
    }
}
