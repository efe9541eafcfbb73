/*
 * Handles articles on top of QueriesDeleteBaseManager<Article>. The base receives the Articles
 * context, and this class gets it back as a typed field. Reads go straight to the context, except
 * the unpaged active list, which is cached under a fixed key for 30 seconds. Save clears that key
 * after each insert or update, and the same InvalidateCache method is registered with the base
 * class through SetInvalidateCache, so writes made through the base can clear it too.
 */
using CYNOVIK.Libraries.Core.Extensions;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Queries;
using System;
using LazyCache;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using CYNOVIK.Libraries.Core.Interfaces;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The Article Manager Class.
    /// This is the class for business logic related to Articles.
    /// </summary>
    public class ArticleManager : QueriesDeleteBaseManager<Article> 
    {
        /// <summary>
        /// The same Articles instance handed to the base constructor, typed here so that
        /// Articles-specific methods can be called.
        /// </summary>
        private readonly DAL.Config.Articles articleContext;
        /// <summary>
        /// Used by both GetAllActive and InvalidateCache; if the two ever used different keys,
        /// writes would no longer clear the cached list.
        /// </summary>
        const string cacheKey_AllActive = "Articles_GetAllActive";

        public ArticleManager(string databaseConnectionString, string currentUser) : base(databaseConnectionString, currentUser, new DAL.Config.Articles(databaseConnectionString, currentUser))
        {
            // dynamicContext comes from the base class; the cast expects it to hold the Articles
            // object passed to base above.
            articleContext = (DAL.Config.Articles)dynamicContext;
            // Hands InvalidateCache to the base class as a callback, so the base class can clear
            // the cached active list as well.
            SetInvalidateCache(new InvalidateCacheCallback(InvalidateCache));
        }

        public List<Article> Get(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult)
        {
            return articleContext.Select(select, queryWhere, limitResult);
        }

        public virtual Article Save(Article article)
        {
            if (article == null) 
            {
                throw new ArgumentNullException("article must be set");
            }

            // An existing ArticleId selects Update and a null one selects Insert; the returned
            // article replaces the argument, so the caller gets the saved state.
            if (article.ArticleId.HasValue) 
            {
                article = articleContext.Update(article);
            }
            else
            {
                article = articleContext.Insert(article);
            }

            // This runs after either branch, so the next GetAllActive reloads from the database
            // instead of serving a list that misses this change.
            InvalidateCache();

            return article;
        }

        public virtual int CountAllActive(string filter, int? articleTagId = null)
        {
            return articleContext.CountAll(false, filter, articleTagId);
        }

        public virtual int CountAll(string filter, int? articleTagId = null)
        {
            return articleContext.CountAll(true, filter, articleTagId);
        }

        public virtual List<Article> GetAll()
        {
            return articleContext.SelectAll(true);
        }

        public virtual List<Article> GetAll(int numberOfItems, int page, string filter = "", string orderBy = "", int? articleTagId = null)
        {
            return articleContext.SelectAll(true, numberOfItems, page, filter, orderBy, articleTagId);
        }

        public List<Article> GetAllActive()
        {
            // LazyCache runs the loader only when the key is missing or expired. Expiry is
            // absolute, 30 seconds from the load: a list loaded at time t is served to every
            // caller until t+30s. All callers receive the same List instance during that window,
            // so it should not be modified.
            return _cache.GetOrAdd(cacheKey_AllActive,
                () =>
                {
                    return articleContext.SelectAll(false);
                },
                DateTimeOffset.Now.AddSeconds(30));
        }

        public List<Article> GetAllActive(int numberOfItems, int page, string filter = "", string orderBy = "", int? articleTagId = null)
        {
            return articleContext.SelectAll(false, numberOfItems, page, filter, orderBy, articleTagId);
        }

        public Article GetById(int articleId)
        {
            return articleContext.SelectById(articleId);
        }

        public List<Article> GetAllRelatedByResourceId(int resourceId)
        {
            return articleContext.SelectAllRelatedByResoruceId(resourceId, true);
        }

        public List<Article> GetAllActiveRelatedByResourceId(int resourceId)
        {
            return articleContext.SelectAllRelatedByResoruceId(resourceId, false);
        }

        public Article GetByTitle(string title)
        {
            return articleContext.SelectByTitle(title);
        }

        public bool IsTitleAvailable(string title)
        {
            // A title counts as taken whenever SelectByTitle returns any article.
            var article = articleContext.SelectByTitle(title);

            if (article == null)
            {
                return true;
            }
            return false;
        }

        public void InvalidateCache()
        {
            _cache.Invalidate(cacheKey_AllActive);
        }
    }
}
