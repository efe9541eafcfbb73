using System;
using LazyCache;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.Core.Extensions;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The search link manager
    /// </summary>
    public class SearchFieldLinkManager : BaseManager
    {
        #region Contexts

        private readonly SearchFieldLinks searchFieldLinkContext;

        #endregion

        #region Core methods

        /// <summary>
        /// Manager constructor.
        /// </summary>
        /// <param name="connectionString">The connection string to the database</param>
        /// <param name="domainUser">The user executing the request</param>
        public SearchFieldLinkManager(string connectionString, string domainUser) : base(connectionString, domainUser)
        {
            this.searchFieldLinkContext = new SearchFieldLinks(connectionString, domainUser);
        }

        #endregion

        #region Get

        /// <summary>
        /// Gets a search field link by its id
        /// </summary>
        /// <param name="searchFieldLinkId">The id of the search field link to return</param>
        /// <returns>The search field link</returns>
        public SearchFieldLink GetById(int searchFieldLinkId)
        {
            return this.searchFieldLinkContext.SelectById(searchFieldLinkId);
        }

        /// <summary>
        /// Gets all search field links by the search field id
        /// </summary>
        /// <param name="searchFieldId">The id of the search field to filter by</param>
        /// <returns>The search field links</returns>
        public List<SearchFieldLink> GetAllBySearchFieldId(int searchFieldId)
        {
            // Cached for 60 seconds under a key that includes the search field id, so each search
            // field has its own entry. A link saved elsewhere can stay unseen until the entry
            // expires or InvalidateCache is called.
            return this._cache.GetOrAdd($"SearchFieldLinkManager_GetAllBySearchFieldId_{searchFieldId}", () =>
            {
                return this.searchFieldLinkContext.SelectAllBySearchFieldId(searchFieldId);
            }, DateTimeOffset.Now.AddSeconds(60));
        }

        /// <summary>
        /// Gets all active search field links by a search field id
        /// </summary>
        /// <param name="searchFieldId">The search field id to filter by</param>
        /// <returns>The search field links</returns>
        public List<SearchFieldLink> GetAllActiveBySearchFieldId(int searchFieldId)
        {
            // Uses its own cache key, so this active-only list and the full list above expire on
            // their own and can briefly disagree. The IsActive filter runs in memory after the
            // full select.
            return this._cache.GetOrAdd($"SearchFieldLinkManager_GetAllActiveBySearchFieldId_{searchFieldId}", () =>
            {
                return this.searchFieldLinkContext.SelectAllBySearchFieldId(searchFieldId).Where(x => x.IsActive).ToList();
            }, DateTimeOffset.Now.AddSeconds(60));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Invalidates the cache. <br/>
        /// This call will not raise any property changed events.
        /// </summary>
        public void InvalidateCache()
        {
            // Clears entries by key prefix. The search field manager prefix is cleared too, so
            // both caches drop together when links change. Any new cache key must start with one
            // of these prefixes or it will survive this call.
            _cache.Invalidate(new List<string>() {
                    "SearchFieldManager_",
                    "SearchFieldLinkManager_"
                });
        }

        #endregion
    }
}
