/*
 * Manages search fields and their expression types through three data objects built from the same
 * connection string and user, plus a cache inherited from BaseManager. GetById serves single
 * fields from that cache for 60 seconds. GetByIdWithSearchFieldLinks always reads the context and
 * attaches links. Save writes, calls InvalidateCache, then reloads the field with links, and
 * Restore is built on Save. Expression type calls and most list and count calls pass straight
 * through.
 */
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Core.Interfaces;
using System;
using LazyCache;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Core.Extensions;

namespace CYNOVIK.Libraries.Core
{
    public class SearchFieldManager : BaseManager
    {
        private readonly SearchFields searchFieldsContext;
        /// <summary>
        /// A manager rather than a DAL context; GetByIdWithSearchFieldLinks uses it to load the
        /// links for one field.
        /// </summary>
        private readonly SearchFieldLinkManager searchFieldLinkContext;
        private readonly SearchFieldExpressionTypes searchFieldExpressionTypesContext;
        /// <summary>
        /// Kept with domainUser so GetAllSearchFieldDataTypes can build a SearchFieldDataTypes
        /// context on a cache miss.
        /// </summary>
        private readonly string connectionString;
        private readonly string domainUser;

        public SearchFieldManager(string connectionString, string currentUser): base(connectionString, currentUser)
        {
            searchFieldsContext = new SearchFields(connectionString, currentUser);
            searchFieldLinkContext = new SearchFieldLinkManager(connectionString, currentUser);
            searchFieldExpressionTypesContext = new SearchFieldExpressionTypes(connectionString, currentUser);
            this.connectionString = connectionString;
            domainUser = currentUser;
        }

        public IList<SearchField> GetAll()
        {
            return searchFieldsContext.SelectAll(true);
        }

        public IList<SearchField> GetAllActive()
        {
            return searchFieldsContext.SelectAll(false);
        }

        public List<SearchField> GetAll(int numberOfItems, int page, string filter = "", int? searchFieldDataTypeId = null, string orderBy = "")
        {
            return searchFieldsContext.SelectAll(true, numberOfItems, page, filter, searchFieldDataTypeId, orderBy);
        }

        public List<SearchField> GetAllActive(int numberOfItems, int page, string filter = "", int? searchFieldDataTypeId = null, string orderBy = "")
        {
            return searchFieldsContext.SelectAll(false, numberOfItems, page, filter, searchFieldDataTypeId, orderBy);
        }

        public IList<SearchField> GetAllByMessageType(int messageTypeId)
        {
            return searchFieldsContext.SelectForMessageType(messageTypeId);
        }

        public int CountAll(string filter = "", int? searchFieldDataTypeId = null)
        {
            return searchFieldsContext.CountAll(true, filter, searchFieldDataTypeId);
        }

        public int CountAllActive(string filter = "", int? searchFieldDataTypeId = null)
        {
            return searchFieldsContext.CountAll(false, filter, searchFieldDataTypeId);
        }

        /// <summary>
        /// SearchFieldId.HasValue chooses update over insert. The cache is cleared before the
        /// reload so later GetById calls do not serve the old copy. The result comes from
        /// GetByIdWithSearchFieldLinks, so it carries SearchFieldLinks. The context must return an
        /// entity with an id, since .Value on an empty SearchFieldId throws
        /// InvalidOperationException.
        /// </summary>
        public SearchField Save(SearchField searchField, Guid? correlationId)
        {
            SearchField sf;
            if (searchField.SearchFieldId.HasValue)
                sf = searchFieldsContext.Update(searchField, correlationId);
            else
                sf = searchFieldsContext.Insert(searchField, correlationId);
            InvalidateCache();
            return GetByIdWithSearchFieldLinks(sf.SearchFieldId.Value);
        }

        public SearchFieldExpressionType Insert(SearchFieldExpressionType searchFieldExpressionType, Guid? correlationId)
        {
            return searchFieldExpressionTypesContext.Insert(searchFieldExpressionType, correlationId);
        }
        public SearchFieldExpressionType Update(SearchFieldExpressionType searchFieldExpressionType, Guid? correlationId)
        {
            return searchFieldExpressionTypesContext.Update(searchFieldExpressionType, correlationId);
        }

        public void Delete(SearchFieldExpressionType searchFieldExpressionType)
        {
            searchFieldExpressionTypesContext.Delete(searchFieldExpressionType);
        }

        public List<SearchFieldExpressionType> GetAllSearchFieldExpressionTypes(bool includeDeleted, int numberOfItems = -1, int page = -1, string filter = "")
        {
            return searchFieldExpressionTypesContext.SelectAll(includeDeleted, numberOfItems, page, filter).ToList();
        }

        public int CountAllActiveSearchFieldExpressionTypes(string filter = "")
        {
            return searchFieldExpressionTypesContext.CountAll(false, filter);
        }

        public int CountAllSearchFieldExpressionTypes(string filter = "")
        {
            return searchFieldExpressionTypesContext.CountAll(true, filter);
        }

        public SearchFieldExpressionType GetSearchFieldExpressionTypeByKey(int key)
        {
            return searchFieldExpressionTypesContext.SelectById(key);
        }

        public SearchFieldExpressionType GetSearchFieldExpressionTypeByName(string name)
        {
            return searchFieldExpressionTypesContext.SelectByName(name);
        }

        /// <summary>
        /// Unlike Save and Restore, this does not call InvalidateCache, so a GetById entry for this
        /// field stays until its 60 seconds run out.
        /// </summary>
        public void Delete(SearchField searchField, Guid? correlationId)
        {
            searchFieldsContext.Delete(searchField, correlationId);
        }

        /// <summary>
        /// Loads the field with its links, clears IsDeleted and sends it through Save, so the cache
        /// is cleared and a freshly reloaded field is returned.
        /// </summary>
        public SearchField Restore(int searchFieldId, Guid? correlationId)
        {
            var sf = GetByIdWithSearchFieldLinks(searchFieldId);
            sf.IsDeleted = false;
            return Save(sf, correlationId);
        }

        /// <summary>
        /// Error set to true makes any call site fail to compile; the body only forwards to
        /// GetById.
        /// </summary>
        [Obsolete("Use GetById instead", true)]
        public SearchField GetSearchFieldByKey(int key)
        {
            return GetById(key);
        }

        /// <summary>
        /// Key example: id 42 gives SearchFieldManager_GetById_42, which begins with the
        /// SearchFieldManager_ string that InvalidateCache passes. The expiry time is set 60
        /// seconds from this call, and the cached field has no SearchFieldLinks attached.
        /// </summary>
        public SearchField GetById(int searchFieldId)
        {
            var key = string.Format("SearchFieldManager_GetById_{0}", searchFieldId);
            return _cache.GetOrAdd(key, () => searchFieldsContext.SelectById(searchFieldId), DateTimeOffset.Now.AddSeconds(60));
        }

        /// <summary>
        /// Bypasses the cache and always reads the context. The field must exist: if SelectById
        /// returns null, the assignment on the next line throws NullReferenceException.
        /// </summary>
        public SearchField GetByIdWithSearchFieldLinks(int searchFieldId)
        {
            var field = searchFieldsContext.SelectById(searchFieldId);
            field.SearchFieldLinks = searchFieldLinkContext.GetAllBySearchFieldId(searchFieldId);
            return field;
        }

        public List<SearchField> GetSearchFieldsByMessageViewId(int logViewId)
        {
            return searchFieldsContext.SelectAllByMessageViewId(logViewId);
        }

        public SearchField GetSearchFieldByName(string name)
        {
            return searchFieldsContext.SelectByName(name);
        }

        public bool IsNameAvailable(string searchFieldName)
        {
            return searchFieldsContext.SelectByName(searchFieldName) == null;
        }

        public IList<SearchFieldDataType> GetAllSearchFieldDataTypes()
        {
            // Creates a new SearchFieldDataTypes context only on a cache miss and keeps the list
            // for a 20-minute TimeSpan. Its key starts with SearchFieldDataTypesManager_, which
            // matches neither string InvalidateCache passes.
            return _cache.GetOrAdd("SearchFieldDataTypesManager_GetAllSearchFieldDataTypes", () => new SearchFieldDataTypes(connectionString, domainUser).SelectAll(), new TimeSpan(0, 20, 0));
        }

        /// <summary>
        /// Hands the cache two strings: SearchFieldManager_, which starts every GetById key, and
        /// SearchFieldLinkManager_. Save calls this between its write and its reload.
        /// </summary>
        public void InvalidateCache()
        {
            _cache.Invalidate(new List<string> { "SearchFieldManager_", "SearchFieldLinkManager_" });
        }
    }

    /// <summary>
    /// An alias that adds nothing to SearchFieldManager; error set to true makes any use fail to
    /// compile.
    /// </summary>
    [Obsolete("Use SearchFieldManager instead", true)]
    public class SearchFieldsManager : SearchFieldManager
    {
        public SearchFieldsManager(string connectionString, string currentUser) : base(connectionString, currentUser) { }
    }
}
