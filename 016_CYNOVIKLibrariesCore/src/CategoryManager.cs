using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The category manager
    /// </summary>
    public class CategoryManager
    {
        #region Contexts

        private readonly Categories categoryContext;

        #endregion

        #region Core methods

        /// <summary>
        /// Manager constructor.
        /// </summary>
        /// <param name="connectionString">The connection string to the database</param>
        /// <param name="domainUser">the ids server replacement user</param>
        public CategoryManager(string connectionString, string domainUser)
        {
            this.categoryContext = new Categories(connectionString, domainUser);
        }
        #endregion

        #region Get

        /// <summary>
        /// Gets all the categories with no paging.
        /// </summary>
        /// <returns>List of categories</returns>
        public IList<Category> GetAll()
        {
            // The flag passed here means "include deleted": true gives every category and false
            // gives only the active ones. The Count and GetAll overloads below follow the same
            // rule.
            return this.categoryContext.SelectAll(true);
        }

        /// <summary>
        /// Gets all the active categories with no paging.
        /// </summary>
        /// <returns>List of categories</returns>
        public IList<Category> GetAllActive()
        {
            return this.categoryContext.SelectAll(false);
        }

        /// <summary>
        /// Gets all the categories.
        /// </summary>
        /// <param name="numberOfItems">The requested number of items. No value will give the entire list.</param>
        /// <param name="page">The requested page</param>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="sourceIds">A list with the source ids</param>
        /// <param name="orderBy">Sorting column and sorting order</param>
        /// <returns>List of categories</returns>
        public IList<Category> GetAll(int numberOfItems, int page, string filter = "", string sourceIds = "", string orderBy = "")
        {
            // ToList copies the result, so the caller gets a list it owns even if the data context
            // returns a lazy sequence.
            return this.categoryContext.SelectAll(true, numberOfItems, page, filter, sourceIds, orderBy).ToList();
        }

        /// <summary>
        /// Gets all the active categories.
        /// </summary>
        /// <param name="numberOfItems">The requested number of items. No value will give the entire list.</param>
        /// <param name="page">The requested page</param>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="sourceIds">A list with the source ids</param>
        /// <param name="orderBy">Sorting column and sorting order</param>
        /// <returns>List of categories</returns>
        public IList<Category> GetAllActive(int numberOfItems, int page, string filter = "", string sourceIds = "", string orderBy = "")
        {
            return this.categoryContext.SelectAll(false, numberOfItems, page, filter, sourceIds, orderBy).ToList();
        }

        /// <summary>
        /// Counts the total requests in the database with an optional filter.
        /// </summary>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="sourceIds">A list with the source ids</param>
        /// <returns>The count of categories</returns>
        public int CountAll(string filter = "", string sourceIds = "")
        {
            return this.categoryContext.CountAll(true, filter, sourceIds);
        }

        /// <summary>
        /// Counts the total requests in the database with an optional filter.
        /// </summary>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="sourceIds">A list with the source ids</param>
        /// <returns>The count of categories</returns>
        public int CountAllActive(string filter = "", string sourceIds = "")
        {
            return this.categoryContext.CountAll(false, filter, sourceIds);
        }

        /// <summary>
        /// Gets a category with a specific id.
        /// </summary>
        /// <param name="categoryId">The id of the requested object</param>
        /// <returns>A category</returns>
        [Obsolete("Use GetById")]
        public Category GetByKey(int categoryId)
        {
            // Kept only so existing callers still compile; it simply forwards to GetById.
            return GetById(categoryId);
        }

        /// <summary>
        /// Gets a category with a specific id.
        /// </summary>
        /// <param name="categoryId">The id of the requested object</param>
        /// <returns>A category</returns>
        public Category GetById(int categoryId)
        {
            return this.categoryContext.SelectById(categoryId);
        }

        /// <summary>
        /// Gets a category with a specific name.
        /// </summary>
        /// <param name="name">The name of the category</param>
        /// <returns>The category</returns>
        public Category GetByName(string name)
        {
            return this.categoryContext.SelectByName(name);
        }

        /// <summary>
        /// Gets all the categories that belong to a specific source.
        /// </summary>
        /// <param name="sourceId">The id of the source the categories belong to</param>
        /// <returns>The categories that belong to the source</returns>
        public IList<Category> GetByMonitorAgentId(int sourceId)
        {
            // This reads deleted categories too; GetActiveByMonitorAgentId is the active-only
            // version.
            return this.categoryContext.SelectByMonitorAgentId(sourceId, true);
        }

        /// <summary>
        ///  Gets all the categories for the given article ID
        /// </summary>
        /// <param name="articleId">The article ID</param>
        /// <returns>A list of categories</returns>
        public List<Category> GetByArticleId(int articleId)
        {
            return this.categoryContext.SelectAllByArticleId(articleId);
        }

        /// <summary>
        /// Gets all the active categories that belong to a specific source.
        /// </summary>
        /// <param name="sourceId">The id of the source the categories belong to</param>
        /// <returns>The active categories that belong to the source</returns>
        public IList<Category> GetActiveByMonitorAgentId(int sourceId)
        {
            return this.categoryContext.SelectByMonitorAgentId(sourceId, false);
        }

        /// <summary>
        /// Gets the categories related to a specific message view.
        /// </summary>
        /// <param name="messageViewId">The id of the message view</param>
        /// <returns>The categories related to the message view</returns>
        public IList<Category> GetAllRelatedByMessageViewId(int messageViewId, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            return this.categoryContext.SelectAllRelatedByMessageViewId(messageViewId, numberOfItems, page, filter, orderBy);
        }

        /// <summary>
        /// Counts the categories related to a message view with an optional filter.
        /// </summary>
        /// <param name="messageViewId">The id of the message view</param>
        /// <param name="filter">A value to filter the names by</param>
        /// <returns>The count of categories</returns>
        public int CountAllRelatedByMessageViewId(int messageViewId, string filter = "")
        {
            // The last argument is always null here, so this count never narrows by source the way
            // CountAll does.
            return this.categoryContext.CountAllRelatedByMessageViewId(messageViewId, filter, null);
        }

        /// <summary>
        /// Gets all the categories that belong to a specific message view.
        /// </summary>
        /// <param name="messageViewId">The id of the message view the categories belong to</param>
        /// <returns>The categories that belong to the message view</returns>
        public IList<Category> GetAllByMessageViewId(int messageViewId)
        {
            return this.categoryContext.SelectAllByMessageViewId(messageViewId);
        }
        #endregion

        #region Save

        /// <summary>
        /// Inserts a category.
        /// </summary>
        /// <param name="category">The category to insert</param>
        /// <param name="correlationId">The log points correlation identifier</param>
        /// <returns>The inserted category</returns>
        public Category Insert(Category category, Guid? correlationId = null)
        {
            // A null description becomes an empty string before the insert; Update does not do
            // this, so a null description on an existing category is passed through as is.
            if(string.IsNullOrEmpty(category.Description))
            {
                category.Description = "";
            }
            return this.categoryContext.Insert(category, correlationId);
        }

        /// <summary>
        /// Updates a category.
        /// </summary>
        /// <param name="category">The category to save</param>
        /// <param name="correlationId">The log points correlation identifier</param>
        /// <returns>The updated category</returns>
        public Category Update(Category category, Guid? correlationId = null)
        {
            return this.categoryContext.Update(category, correlationId);
        }

        /// <summary>
        /// Un-deletes a category.
        /// </summary>
        /// <param name="categoryId">The id of the category to restore</param>
        /// <param name="correlationId">The log points correlation identifier</param>
        /// <returns>The restored category</returns>
        public Category Restore(int categoryId, Guid? correlationId = null)
        {
            // GetById's result is used straight away; an id with no matching category fails at the
            // next line instead of returning null.
            var category = GetById(categoryId);
            // Restoring only clears the flag and saves; every other field keeps the value it had
            // when it was read.
            category.IsDeleted = false;
            return Save(category, correlationId);
        }

        /// <summary>
        /// Saves the category based on the log point id
        /// </summary>
        /// <param name="category">The category to save</param>
        /// <param name="correlationId">The log points correlation identifier</param>
        /// <returns>The saved category</returns>
        public Category Save(Category category, Guid? correlationId = null)
        {
            // A category with no id is treated as new; one with an id is always updated, even if
            // that id no longer exists.
            if (category.CategoryId.HasValue)
            {
                return Update(category, correlationId);
            }
            else
            {
                return Insert(category, correlationId);
            }
        }

        /// <summary>
        /// Delete the category.
        /// </summary>
        /// <param name="category">The category to delete</param>
        /// <param name="correlationId">The log points correlation identifier</param>
        public void Delete(Category category, Guid? correlationId = null)
        {
            // The name suggests a soft delete, since Restore only clears IsDeleted, but the data
            // context decides this.
            this.categoryContext.Delete(category, correlationId);
        }
        #endregion

        #region Validation

        /// <summary>
        /// Verifies if a category name is already being used by someone.
        /// </summary>
        /// <param name="categoryName">The category name to validate</param>
        /// <returns>True if the category name is available, otherwise false</returns>
        public bool IsNameAvailable(string categoryName)
        {
            // Only an exact match from SelectByName blocks the name. Whether a deleted category
            // still holds its name, and whether case matters, depends on that query.
            if (this.categoryContext.SelectByName(categoryName) == null)
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
