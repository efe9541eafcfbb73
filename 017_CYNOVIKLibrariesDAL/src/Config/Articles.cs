/*
 * Reads and writes articles and their links to article tags, categories, applications and
 * resources through Dapper, using stored procedures for fixed queries and SQL text supplied
 * through SelectInternal for Select. Reads pass through the private Query helper, which folds
 * joined article and tag rows into one Article per ArticleId with its ArticleTags filled in.
 * Insert and Update write the article row and then its link rows inside one TransactionScope.
 * Update compares the old links in the database with the article's current lists by id, deletes
 * the ones that were dropped and inserts the new ones, so links present in both are left alone.
 * Both then reload the article with SelectById, so the caller gets what the database holds.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Data access for Article items, built on DynamicDataAccessDelete and created with
    /// ConfigItemTypes.Article.
    /// </summary>
    public class Articles : DynamicDataAccessDelete<Article>
    {
        public Articles(string connectionString, string currentUser) :
            base(connectionString, currentUser, ConfigItemTypes.Article)
        {
        }

        /// <summary>
        /// Hands QueryRaw to SelectInternal as the callback that runs the SQL and parameters that
        /// SelectInternal builds.
        /// </summary>
        public List<Article> Select(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult)
        {
            return SelectInternal(select, queryWhere, limitResult, QueryRaw);
        }

        /// <summary>
        /// Runs SQL text, not a stored procedure, and fills article tags only when the select asks
        /// for them.
        /// </summary>
        private List<Article> QueryRaw(string sql, DynamicParameters p, ItemSelect select)
        {
            Article current = null;
            var articles = new List<Article>();

            using (var conn = GetSqlConnection())
            {
                // Tags are joined only when an included item has type ArticleTag. Otherwise each
                // row maps to one Article and ArticleTags is not set here.
                if (select.Included != null && select.Included.Any(i => i.Type == ConfigItemTypes.ArticleTag))
                {
                    conn.Query<Article, ArticleTag, Article>
                    (
                        sql,
                        (adg, r) =>
                        {
                            // Rows for one article must come in a row, since grouping only
                            // compares against the last article seen. If rows for ArticleId 5 come
                            // as 5, 6, 5, the list gets two separate Article objects for 5.
                            if (current == null || current.ArticleId != adg.ArticleId)
                            {
                                adg.ArticleTags = new List<ArticleTag>();
                                articles.Add(adg);
                                current = adg;
                            }

                            // An article with no tags gives a null tag for its row, so it ends up
                            // with an empty ArticleTags list rather than a list holding null.
                            if (r != null)
                            {
                                current.ArticleTags.Add(r);
                            }
                            return current;
                        },
                        p,
                        splitOn: "ArticleTagId",
                        commandType: System.Data.CommandType.Text
                    );
                }
                else
                {
                    // This branch returns straight away. The articles list is used only by the tag
                    // branch above.
                    return conn.Query<Article>(sql, p, commandType: System.Data.CommandType.Text).ToList();
                }
            }

            // The return value of the multi-map call is ignored. Results are gathered in articles
            // by the callback, which Dapper's default buffered mode runs for every row before
            // Query returns.
            return articles;
        }

        public List<Article> SelectAll(bool includeDeleted)
        {
            var p = new DynamicParameters();

            p.Add("@includeDeleted", includeDeleted);

            return Query("cnfg_Articles_SelectAll", p);
        }

        public List<Article> SelectAllRelatedByResoruceId(int resourceId, bool includeDeleted)
        {
            var p = new DynamicParameters();

            p.Add("@recourceId", resourceId);
            p.Add("@includeDeleted", includeDeleted);

            return Query("cnfg_Articles_SelectAllRelatedByRecourceId", p);
        }

        /// <summary>
        /// Paged listing. Each optional argument is sent only when it carries a value, so the
        /// procedure receives no parameter at all for a missing filter, order or tag.
        /// </summary>
        public List<Article> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "", int? articleTagId = null)
        {
            var p = new DynamicParameters();

            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            // Filter is skipped only when null or empty, so a filter of spaces is still sent.
            // orderBy below is also skipped when it is only whitespace.
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            if (articleTagId != null)
            {
                p.Add("@articleTagId", articleTagId.Value);
            }

            return Query("cnfg_Articles_SelectAll", p);
        }

        public int CountAll(bool includeDeleted, string filter, int? articleTagId = null)
        {
            var p = new DynamicParameters();

            p.Add("@includeDeleted", includeDeleted);

            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            if (articleTagId != null)
            {
                p.Add("@articleTagId", articleTagId.Value);
            }

            return Count(p, "cnfg_Articles_CountAll");
        }

        #region CRUD - InserUpdate

        /// <summary>
        /// Adds the article, then links every tag, category, application and resource on it, all in
        /// one transaction. The article's IsActive and IsDeleted are not passed to the insert
        /// procedure.
        /// </summary>
        public virtual Article Insert(Article article)
        {
            // One sequential correlation id is shared by the article insert and every link insert
            // that this call makes.
            Guid correlationId = SequentialGuid.NewSequentialGuid();
            var p = new DynamicParameters();

            p.Add("@title", article.Title);
            p.Add("@content", article.Content);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            Article insertedArticle;
            using (GetSqlConnection())
            {
                // With TransactionScopeOption.Required the scope joins an ambient transaction if
                // there is one. If Complete is not reached, disposing the scope rolls back the
                // article and any links already written.
                using (var scope = new TransactionScope(TransactionScopeOption.Required))
                {
                    insertedArticle = Query("cnfg_Articles_Insert", p).First();
                    // Writes the new id back onto the caller's object, because the link helpers
                    // read article.ArticleId.
                    article.ArticleId = insertedArticle.ArticleId;
                    // With null as the old list, every child on the article counts as new and gets
                    // a link insert.
                    InsertOrUpdateArticleTagsInArticle(article, null, correlationId);
                    InsertOrUpdateCategoriesInArticle(article, null, correlationId);
                    InsertOrUpdateApplicationsInArticle(article, null, correlationId);
                    InsertOrUpdateResourcesInArticle(article, null, correlationId);
                    scope.Complete();
                }
            }

            // Reloads after the scope ends, so the result comes from the committed rows.
            return SelectById(insertedArticle.ArticleId.Value);
        }

        /// <summary>
        /// Writes the article fields, then brings the links into line with the lists on the
        /// article. Needs ArticleId to have a value.
        /// </summary>
        public virtual Article Update(Article article)
        {
            Guid correlationId = SequentialGuid.NewSequentialGuid();
            var p = new DynamicParameters();

            p.Add("@articleId", article.ArticleId.Value);
            p.Add("@title", article.Title);
            p.Add("@content", article.Content);
            p.Add("@isActive", article.IsActive);
            p.Add("@isDeleted", article.IsDeleted);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            using (var scope = new TransactionScope(TransactionScopeOption.Required))
            {
                Query("cnfg_Articles_Update", p).SingleOrDefault();

                // The current links are read after the article update, inside the same scope, and
                // are used as the old state for the diff.
                var articleTags = new ArticleTags(connectionString, currentUser);
                List<ArticleTag> oldArticleTags = articleTags.SelectByArticleId(article.ArticleId.Value, true);

                var categories = new Categories(connectionString, currentUser);
                List<Category> oldCategories = categories.SelectAllByArticleId(article.ArticleId.Value);

                var applications = new Applications(connectionString, currentUser);
                List<Application> oldApplications = applications.SelectAllByArticleId(article.ArticleId.Value);

                var resources = new Resources(connectionString, currentUser);
                List<Resource> oldResources = resources.SelectAllByArticleId(article.ArticleId.Value);

                // Deletes come first, then inserts. For example, old tags {1,2,3} and new {2,4}
                // delete 1 and 3, insert 4, and leave 2 untouched.
                DeleteArticleTagsInArticle(article, oldArticleTags, correlationId);
                DeleteApplicationsInArticle(article, oldApplications, correlationId);
                DeleteCategoriesInArticle(article, oldCategories, correlationId);
                DeleteResourcesInArticle(article, oldResources, correlationId);
                InsertOrUpdateArticleTagsInArticle(article, oldArticleTags, correlationId);
                InsertOrUpdateCategoriesInArticle(article, oldCategories, correlationId);
                InsertOrUpdateApplicationsInArticle(article, oldApplications, correlationId);
                InsertOrUpdateResourcesInArticle(article, oldResources, correlationId);

                scope.Complete();
            }

            return SelectById(article.ArticleId.Value);
        }

        /// <summary>
        /// Removes links whose tag id is in the old list but not in article.ArticleTags. A null
        /// list on the article removes every old link, and an empty list does the same through
        /// Except.
        /// </summary>
        private void DeleteArticleTagsInArticle(Article article, List<ArticleTag> oldArticleTags, Guid correlationId)
        {
            List<ArticleTag> articleTags;
            if (article.ArticleTags != null)
            {
                // ArticleTag_Id_Comparer makes Except match by id, so object instances from the
                // caller and from the database can be compared.
                articleTags = oldArticleTags.Except(article.ArticleTags, new ArticleTag_Id_Comparer()).ToList();
            }
            else
            {
                articleTags = oldArticleTags;
            }

            foreach (ArticleTag oldArticleTag in articleTags)
            {
                var p = new DynamicParameters();
                p.Add("@articleId", article.ArticleId.Value);
                p.Add("@articleTagId", oldArticleTag.ArticleTagId.Value);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_ArticleTagsInArticle_Delete");
            }
        }

        /// <summary>
        /// Same diff as for tags, applied to applications and compared with
        /// Application_Id_Comparer. A null Applications list removes all old links.
        /// </summary>
        private void DeleteApplicationsInArticle(Article article, List<Application> oldApplications, Guid correlationId)
        {
            List<Application> applications;
            if (article.Applications != null)
            {
                applications = oldApplications.Except(article.Applications, new Application_Id_Comparer()).ToList();
            }
            else
            {
                applications = oldApplications;
            }

            foreach (Application oldApplication in applications)
            {
                var p = new DynamicParameters();
                p.Add("@articleId", article.ArticleId.Value);
                p.Add("@applicationId", oldApplication.ApplicationId.Value);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_ApplicationsInArticle_Delete");
            }
        }

        /// <summary>
        /// Same diff for resources, compared with Resource_Id_Comparer. A null Resources list
        /// removes every old resource link.
        /// </summary>
        private void DeleteResourcesInArticle(Article article, List<Resource> oldResources, Guid correlationId)
        {
            List<Resource> resources;
            if (article.Resources != null)
            {
                resources = oldResources.Except(article.Resources, new Resource_Id_Comparer()).Cast<Resource>().ToList();
            }
            else
            {
                resources = oldResources;
            }

            foreach (Resource oldResource in resources)
            {
                var p = new DynamicParameters();
                p.Add("@articleId", article.ArticleId.Value);
                p.Add("@resourceId", oldResource.ResourceId.Value);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_ResourcesInArticle_Delete");
            }
        }

        /// <summary>
        /// Same diff for categories, compared with Category_Id_Comparer. A null Categories list
        /// removes every old category link.
        /// </summary>
        private void DeleteCategoriesInArticle(Article article, List<Category> oldCategories, Guid correlationId)
        {
            List<Category> categories;
            if (article.Categories != null)
            {
                categories = oldCategories.Except(article.Categories, new Category_Id_Comparer()).ToList();
            }
            else
            {
                categories = oldCategories;
            }

            foreach (Category oldCategory in categories)
            {
                var p = new DynamicParameters();
                p.Add("@articleId", article.ArticleId.Value);
                p.Add("@categoryId", oldCategory.CategoryId.Value);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_CategoriesInArticle_Delete");
            }
        }

        /// <summary>
        /// Inserts a link for each tag on the article whose id is not already in the old list. A
        /// null or empty list does nothing here, unlike the delete step, where null means remove
        /// all.
        /// </summary>
        private void InsertOrUpdateArticleTagsInArticle(Article article, List<ArticleTag> oldArticleTags, Guid correlationId)
        {
            if (article.ArticleTags == null || article.ArticleTags.Count == 0)
            {
                return;
            }

            // Insert passes null for the old list, so an empty list stands in and every tag is
            // inserted.
            if (oldArticleTags == null)
            {
                oldArticleTags = new List<ArticleTag>();
            }

            foreach (ArticleTag articleTag in article.ArticleTags)
            {
                if (!oldArticleTags.Contains(articleTag, new ArticleTag_Id_Comparer()))
                {
                    var p = new DynamicParameters();
                    // The nullable ArticleTagId and ArticleId are passed as they are, without
                    // .Value.
                    p.Add("@articleTagId", articleTag.ArticleTagId);
                    p.Add("@articleId", article.ArticleId);
                    p.Add("@domainUser", currentUser);
                    p.Add("@correlationId", correlationId);
                    Execute(p, "cnfg_ArticleTagsInArticle_Insert");
                }
            }
        }

        /// <summary>
        /// Inserts category links missing from the old list, matched by Category_Id_Comparer. A
        /// null or empty Categories list inserts nothing.
        /// </summary>
        private void InsertOrUpdateCategoriesInArticle(Article article, IList<Category> oldCategories, Guid correlationId)
        {
            if (article.Categories == null || article.Categories.Count == 0)
            {
                return;
            }

            if (oldCategories == null)
            {
                oldCategories = new List<Category>();
            }

            foreach (Category category in article.Categories)
            {
                if (!oldCategories.Contains(category, new Category_Id_Comparer()))
                {
                    var p = new DynamicParameters();
                    p.Add("@categoryId", category.CategoryId);
                    p.Add("@articleId", article.ArticleId);
                    p.Add("@domainUser", currentUser);
                    p.Add("@correlationId", correlationId);
                    Execute(p, "cnfg_CategoriesInArticle_Insert");
                }
            }
        }

        /// <summary>
        /// Inserts resource links missing from the old list, matched by Resource_Id_Comparer. A
        /// null or empty Resources list inserts nothing.
        /// </summary>
        private void InsertOrUpdateResourcesInArticle(Article article, IList<Resource> oldResources, Guid correlationId)
        {
            if (article.Resources == null || article.Resources.Count == 0)
            {
                return;
            }

            if (oldResources == null)
            {
                oldResources = new List<Resource>();
            }

            foreach (Resource resource in article.Resources)
            {
                if (!oldResources.Contains(resource, new Resource_Id_Comparer()))
                {
                    var p = new DynamicParameters();
                    p.Add("@resourceId", resource.ResourceId);
                    p.Add("@articleId", article.ArticleId);
                    p.Add("@domainUser", currentUser);
                    p.Add("@correlationId", correlationId);
                    Execute(p, "cnfg_ResourcesInArticle_Insert");
                }
            }
        }

        /// <summary>
        /// Inserts application links missing from the old list, matched by Application_Id_Comparer.
        /// A null or empty Applications list inserts nothing.
        /// </summary>
        private void InsertOrUpdateApplicationsInArticle(Article article, IList<Application> oldApplications, Guid correlationId)
        {
            if (article.Applications == null || article.Applications.Count == 0)
            {
                return;
            }

            if (oldApplications == null)
            {
                oldApplications = new List<Application>();
            }

            foreach (Application application in article.Applications)
            {
                if (!oldApplications.Contains(application, new Application_Id_Comparer()))
                {
                    var p = new DynamicParameters();
                    p.Add("@applicationId", application.ApplicationId);
                    p.Add("@articleId", article.ArticleId);
                    p.Add("@domainUser", currentUser);
                    p.Add("@correlationId", correlationId);
                    Execute(p, "cnfg_ApplicationsInArticle_Insert");
                }
            }
        }


        #endregion CRUD - InserUpdate

        #region CRUD - SelectById

        /// <summary>
        /// The true flag makes any call to this overload a compile error. Callers with an int reach
        /// the overload below, as Insert and Update do.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public virtual Article SelectById(int? articleId)
        {
            return SelectById(articleId.Value);
        }

        /// <summary>
        /// Returns null when the procedure yields no rows. Tags come along through the Query
        /// helper.
        /// </summary>
        public Article SelectById(int articleId)
        {
            var p = new DynamicParameters();

            p.Add("@articleId", articleId);

            return Query("cnfg_Articles_SelectById", p).FirstOrDefault();
        }

        #endregion CRUD - SelectById

        /// <summary>
        /// Returns the first matching article, or null if none matches.
        /// </summary>
        public virtual Article SelectByTitle(string title)
        {
            var p = new DynamicParameters();

            p.Add("@title", title);

            return Query("cnfg_Articles_SelectByTitle", p).FirstOrDefault();
        }

        #region Helpers

        /// <summary>
        /// Shared reader for stored procedures. It always splits each row at ArticleTagId into an
        /// Article and an ArticleTag, and folds runs of rows with the same ArticleId into one
        /// article.
        /// </summary>
        private List<Article> Query(string procedureName, DynamicParameters p)
        {
            Article current = null;
            var articles = new List<Article>();

            using (var conn = GetSqlConnection())
            {
                conn.Query<Article, ArticleTag, Article>
                (
                    procedureName,
                    (adg, r) =>
                    {
                        // Same grouping as in QueryRaw: rows must be ordered so that each
                        // article's rows are next to each other, or the article shows up more than
                        // once.
                        if (current == null || current.ArticleId != adg.ArticleId)
                        {
                            adg.ArticleTags = new List<ArticleTag>();
                            articles.Add(adg);
                            current = adg;
                        }

                        // Rows where the tag part is null leave ArticleTags empty, so every
                        // returned article has a non-null list.
                        if (r != null)
                        {
                            current.ArticleTags.Add(r);
                        }
                        return current;
                    },
                    p,
                    splitOn: "ArticleTagId",
                    commandType: System.Data.CommandType.StoredProcedure
                );
            }

            // Collected by the callback, since the value returned by conn.Query is not used.
            return articles;
        }

        #endregion Helpers
    }
}
