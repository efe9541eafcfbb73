using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;

using Dapper;
using VALRITO.Libraries.Common.Generic;

using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model;
using CYNOVIK.Libraries.Model.Config;


namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Data access for article tags, all through stored procedures. Insert and Update make their
    /// own sequential correlation id.
    /// </summary>
    public class ArticleTags : DataAccess
    {
        /// <summary>
        /// Creates an instance of the Model ArticleTag Data Access Layer
        /// </summary>
        public ArticleTags(string connectionString, string currentUser) : base(connectionString, currentUser) { }



        /// <summary>
        /// Select all the articleTags from the database
        /// </summary>
        /// <param name="includeDeleted">true = select deleted articleTags too</param>
        /// <returns>An List of all of the articleTags</returns>
        public List<ArticleTag> SelectAll(bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            // Procedure name comes first here, which is the reverse of the shared Count(p, name)
            // argument order.
            return Query("cnfg_ArticleTags_SelectAll", p);
        }

        /// <summary>
        /// Select all the articleTags from the database
        /// </summary>
        /// <param name="includeDeleted">true = select deleted articleTags too</param>
        /// <param name="numberOfItems">The Max number of items to return</param>
        /// <param name="page">The page to return - useful for paging the results</param>
        /// <param name="filter">A string to filter the results by</param>
        /// <returns>A List of all of the articleTags</returns>
        public List<ArticleTag> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }


            return Query("cnfg_ArticleTags_SelectAll", p);
        }

        /// <summary>
        /// Unlike SelectAll, no includeDeleted value is sent, so the procedure decides whether
        /// deleted tags are included.
        /// </summary>
        public List<ArticleTag> Search(int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }


            return Query("cnfg_ArticleTags_Search", p);
        }

        /// <summary>
        /// Count all articleTags by the filter
        /// </summary>
        /// <param name="filter">A string to filter the results by</param>
        /// <returns>The number of ArticleTags</returns>
        public int CountAll(bool includeDeleted,string filter)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            return Count(p, "cnfg_ArticleTags_CountAll");
        }
        public int CountSearch( string filter)
        {
            DynamicParameters p = new DynamicParameters();

            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }

            return Count(p, "cnfg_ArticleTags_CountSearch");
        }
        /// <summary>
        /// Returns a list even though it looks up one id, and passes includeDeleted, which
        /// SelectById(int) does not.
        /// </summary>
        public List<ArticleTag> SelectByArticleTagId(int articelTagId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@articleTagId", articelTagId);
            p.Add("@includeDeleted", includeDeleted);
            return Query("cnfg_ArticleTags_SelectById", p);
        }

        /// <summary>
        /// Inserts a ArticleTag
        /// </summary>
        /// <param name="article"></param>
        /// <returns>The inserted ArticleTag</returns>
        public virtual ArticleTag Insert(ArticleTag article)
        {
            // A fresh id for each call ties this insert's audit records together. Callers cannot
            // supply their own.
            var correlationId = SequentialGuid.NewSequentialGuid();

            DynamicParameters p = new DynamicParameters();

            p.Add("@name", article.Name);
            p.Add("@domainUser", this.currentUser);
            p.Add("@correlationId", correlationId);

            ArticleTag item = null;

            using (SqlConnection connection = GetSqlConnection())
            {
                using (var ts = new TransactionScope(TransactionScopeOption.Required))
                {
                    // First() throws if the procedure returns no row, and then the transaction is
                    // not completed.
                    item = this.Query("cnfg_ArticleTags_Insert", p).First();
                    ts.Complete();
                }
            }

            // re-query to get all the items back now with the FK names
            return SelectById(item.ArticleTagId.Value);
        }

        /// <summary>
        /// Updates a ArticleTag
        /// </summary>
        /// <param name="articleTag"></param>
        public virtual ArticleTag Update(ArticleTag articleTag)
        {
            // A new correlation id each time, the same as Insert.
            var correlationId = SequentialGuid.NewSequentialGuid();

            DynamicParameters p = new DynamicParameters();
            // ArticleTagId must have a value, or .Value throws before any database work starts.
            p.Add("@articleTagId", articleTag.ArticleTagId.Value);
            p.Add("@name", articleTag.Name);
            p.Add("@isActive", articleTag.IsActive);
            p.Add("@isDeleted", articleTag.IsDeleted);
            p.Add("@domainUser", this.currentUser);
            p.Add("@correlationId", correlationId);

            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                // The returned row is thrown away. SingleOrDefault still throws if the procedure
                // returns more than one row.
                this.Query("cnfg_ArticleTags_Update", p).SingleOrDefault();
                ts.Complete();
            }

            // Re-read after the update so the result comes from the database, not from the
            // argument passed in. It is null if the tag can no longer be found.
            return SelectById(articleTag.ArticleTagId.Value);
        }

        public List<ArticleTag> SelectByArticleId(int articleId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@articleId", articleId);
            p.Add("@includeDeleted", includeDeleted);
            return Query("cnfg_ArticleTags_SelectByArticleId", p);
        }

        /// <summary>
        /// Select a ArticleTag by its key
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public virtual ArticleTag SelectById(int? articleTagId)
        {
            // This only forwards to the int overload. A null id throws here.
            return SelectById(articleTagId.Value);
        }

        public ArticleTag SelectById(int articleTagId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@articleTagId", articleTagId);

            ArticleTag item = Query("cnfg_ArticleTags_SelectById", p).FirstOrDefault();
            return item;
        }

        public virtual ArticleTag SelectByName(string name)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", name);

            ArticleTag item = Query("cnfg_ArticleTags_SelectByName", p).FirstOrDefault();
            return item;
        }

        /// <summary>
        /// Deletes a ArticleTag in the database
        /// </summary>
        /// <param name="article">The ArticleTag to be deleted</param>
        public virtual void Delete(ArticleTag article)
        {
            // No correlation id is sent and no TransactionScope is used, unlike Insert and Update.
            SqlParameter pKey = new SqlParameter("@articleTagId", SqlDbType.Int);
            SqlParameter pUser = new SqlParameter("@domainUser", SqlDbType.VarChar);
            pKey.Value = article.ArticleTagId;
            pUser.Value = this.currentUser;
            using (SqlConnection sqlConn = GetSqlConnection())
            using (SqlCommand command = GetSqlCommand(sqlConn, "cnfg_ArticleTags_Delete", new List<SqlParameter> { pKey, pUser }))
            {
                command.ExecuteNonQuery();
            }
        }

        private List<ArticleTag> Query(string procedureName, DynamicParameters p)
        {
            using (var connection = GetSqlConnection())
            {
                // The list is built before the connection is disposed, so nothing reads from a
                // closed connection.
                return connection.Query<ArticleTag>(procedureName, p, commandType: CommandType.StoredProcedure).ToList();
            }
        }
    }
}
