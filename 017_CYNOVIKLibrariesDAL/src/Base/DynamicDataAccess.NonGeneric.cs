/*
 * Builds and runs SQL for the single config item type given at construction. Select creates an
 * ItemSelect for that type and hands it to SelectInternal, which has QueryBuilder produce the SQL
 * text and parameters and passes them to a callback that runs the query. Count builds a count
 * query for the same type and filters and hands it to CountRawQuery.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Helpers;
using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using log4net;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Base
{
    public class DynamicDataAccess : DataAccess
    {
        /// <summary>
        /// Receives the built SQL, its parameters and the selection, so callers decide how the
        /// query runs and maps rows.
        /// </summary>
        public delegate List<T> QueryCallback<T>(string sql, DynamicParameters p, ItemSelect select);

        private ConfigItemTypes _configItemType;

        protected DynamicDataAccess(string connectionString, string currentUser, ConfigItemTypes configItemType) : base(connectionString, currentUser)
        {
            _configItemType = configItemType;
        }

        /// <summary>
        /// The type, filters and paging go to the builder; the builder's SQL and parameters then go
        /// to the callback.
        /// </summary>
        internal List<T> SelectInternal<T>(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult, QueryCallback<T> queryCallback)
        {
            QueryBuilder builder = new QueryBuilder();
            builder.Select(_configItemType, select, queryWhere, limitResult);

            try
            {
                return queryCallback(builder.ToString(), builder.Parameters, select);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public List<T> Select<T>(List<IQueryWhere> queryWhere = null, OrderedPagedResult limitResult = null) {
            ItemSelect select = new ItemSelect(_configItemType);

            return SelectInternal<T>(select, queryWhere, limitResult, Single_Select<T>);
        }

        /// <summary>
        /// Opens a connection per call with a 300-second timeout; ToList materializes rows before
        /// the connection is disposed.
        /// </summary>
        private List<T> Single_Select<T>(string sql, DynamicParameters p, ItemSelect select)
        {
            using (SqlConnection sqlConnection = GetSqlConnection())
            {
                return sqlConnection.Query<T>(sql, p, commandTimeout: 300, commandType: System.Data.CommandType.Text).ToList();
            }
        }

        public int Count(List<IQueryWhere> queryWhere)
        {
            QueryBuilder builder = new QueryBuilder();
            builder.Count(_configItemType, queryWhere);

            try
            {
                return CountRawQuery(builder.ToString(), builder.Parameters);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
