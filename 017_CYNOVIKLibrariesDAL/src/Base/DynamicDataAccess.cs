/*
 * Reads config items of the one type fixed per instance by ConfigItemType and maps each row to T
 * with Dapper. A QueryBuilder turns the item type, filters and optional paging into SQL text plus
 * DynamicParameters. SelectInternal passes that text to a QueryCallback, which runs it and returns
 * the list; Select uses Single_Select as the callback. Count builds a count query the same way and
 * runs it through CountRawQuery.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using CYNOVIK.Libraries.DAL.Helpers;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;

namespace CYNOVIK.Libraries.DAL.Base
{
    public class DynamicDataAccess<T> : DataAccess where T : ConfigCreatedChangedItem
    {
        protected ConfigItemTypes ConfigItemType { get; set; }

        protected DynamicDataAccess(string connectionString, string currentUser, ConfigItemTypes configItemType) : base(connectionString, currentUser)
        {
            ConfigItemType = configItemType;
        }



        public delegate List<T> QueryCallback(string sql, DynamicParameters dynamicParameters, ItemSelect select);


        /// <summary>
        /// Builds the query for ConfigItemType, then passes the text, the parameters and the same
        /// ItemSelect to the callback and returns its list as is; exceptions from the callback
        /// reach the caller unchanged.
        /// </summary>
        internal List<T> SelectInternal(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult, QueryCallback queryCallback)
        {
            var o = new QueryBuilder(currentUser);
            o.Select(ConfigItemType, select, queryWhere, limitResult);

            try
            {
                return queryCallback(o.ToString(), o.Parameters, select);
            }
            catch (Exception)
            {
                throw;
            }
        }


        public List<T> Select(List<IQueryWhere> queryWhere = null, OrderedPagedResult limitResult = null)
        {
            var select = new ItemSelect(ConfigItemType);

            return SelectInternal(select, queryWhere, limitResult, Single_Select);
        }


        private List<T> Single_Select(string sql, DynamicParameters p, ItemSelect select)
        {
            using (var sqlConnection = GetSqlConnection())
            {
                // A buffered query with a 300-second timeout, so the list is fully read before the
                // using closes the connection.
                return sqlConnection.Query<T>(sql, p, null, true, 300, CommandType.Text).ToList();
            }
        }


        public int Count(List<IQueryWhere> queryWhere)
        {
            var o = new QueryBuilder(currentUser);
            o.Count(ConfigItemType, queryWhere);

            try
            {
                return CountRawQuery(o.ToString(), o.Parameters);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
