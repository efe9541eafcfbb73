/*
 * Manages article tags through one ArticleTags context. Listing works by search, with paging, a
 * filter and an ordering text, and CountSearch gives the total for the same filter. Save and
 * Delete clear the "ArticleTags_GetAllActive" cache entry after they write. Restore loads a tag,
 * clears IsDeleted and saves it again.
 */
using CYNOVIK.Libraries.Core.Extensions;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The ArticleTag Manager Class.
    /// This is the class for business logic related to ArticleTags.
    /// </summary>
    public class ArticleTagManager : BaseManager
    {
        private readonly DAL.Config.ArticleTags articleTagContext;
        const string cacheKey_AllActive = "ArticleTags_GetAllActive";

        public ArticleTagManager(string connectionString, string domainUser) : base(connectionString, domainUser)
        {
            articleTagContext = new DAL.Config.ArticleTags(connectionString, domainUser);
        }

        public virtual ArticleTag Save(ArticleTag articleTag)
        {
            if (articleTag == null) 
            {
                throw new ArgumentNullException("articleTag must be set");
            }

            // A set ArticleTagId selects Update and a null one selects Insert; the returned tag
            // replaces the argument.
            if (articleTag.ArticleTagId.HasValue) 
            {
                articleTag = articleTagContext.Update(articleTag);
            }
            else
            {
                articleTag = articleTagContext.Insert(articleTag);
            }

            // This runs after both insert and update, so the cache entry is cleared on every
            // successful save.
            InvalidateCache();

            return articleTag;
        }     
        
        public virtual int CountSearch(string filter)
        {
            return articleTagContext.CountSearch(filter);
        }

        public virtual List<ArticleTag> Search(int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            return articleTagContext.Search(numberOfItems, page, filter, orderBy);
        }

        public virtual void Delete(ArticleTag articleTag)
        {
            articleTagContext.Delete(articleTag);

            // The entry is cleared only after Delete returns; if the context throws, the cached
            // entry stays.
            InvalidateCache();
        }

        public ArticleTag Restore(int key)
        {
            // If GetById returns null, the next line throws. The Save call below takes the Update
            // path and also clears the cache.
            ArticleTag a = GetById(key);
            a.IsDeleted = false;
            return Save(a);
        }

        public ArticleTag GetById(int articleTagId)
        {
            return articleTagContext.SelectById(articleTagId);
        }

        public ArticleTag GetByName(string Name)
        {
            return articleTagContext.SelectByName(Name);
        }

        public bool IsNameAvailable(string name)
        {
            // A name counts as taken whenever SelectByName returns any tag.
            var articleTag = articleTagContext.SelectByName(name);

            if (articleTag == null)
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
