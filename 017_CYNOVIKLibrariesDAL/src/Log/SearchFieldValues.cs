using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Model.Log.MessageProcessing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Log
{
    /// <summary>
    /// Data access for the search field values indexed for events in the log databases. Like
    /// Events, every procedure receives the target log server and database names as parameters.
    /// </summary>
    public class SearchFieldValues : DataAccess
    {
        public SearchFieldValues(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }

        /// <summary>
        /// All search field values stored for one event.
        /// </summary>
        /// <param name="eventId">The event the values belong to.</param>
        /// <param name="server">Gallerel Log Database Server Name</param>
        /// <param name="database">Gallerel Log Database Name</param>
        public IEnumerable<SearchFieldValue> SelectAllByMessageKey(Guid eventId, string server, string database)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@eventId", eventId);
            parameters.Add("@logServerName", server);
            parameters.Add("@logDatabaseName", database);

            using (var connection = GetSqlConnection())
            {
                return connection.Query<SearchFieldValue>("Log_SearchFieldValues_SelectAllByMessageKey", parameters, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        /// <summary>
        /// Removes every search field value of the event, in the log database named in
        /// eventToProcess, so the event can be indexed again.
        /// </summary>
        public void Delete(EventToProcess eventToProcess)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@eventId", eventToProcess.EventId);
            parameters.Add("@logServerName", eventToProcess.LogDatabase.Server);
            parameters.Add("@logDatabaseName", eventToProcess.LogDatabase.Database);
            parameters.Add("@domainUser", this.currentUser);

            base.Execute(parameters, "Log_SearchFieldValues_Delete");
        }

        /// <summary>
        /// Inserts the values of the event as one table-valued parameter, one row per value of each
        /// search field, and returns the number of values sent.
        /// </summary>
        /// <param name="eventToProcess">The event, with the log database that holds it.</param>
        /// <param name="searchFieldValuesToInsert">Values per SearchFieldId.</param>
        public int Insert(EventToProcess eventToProcess, Dictionary<int, HashSet<string>> searchFieldValuesToInsert)
        {
            var data = SearchFieldValuesTableType.Create(eventToProcess.EventId, searchFieldValuesToInsert);

            var parameters = new DynamicParameters();
            parameters.Add("@data", data.AsTableValuedParameter());
            parameters.Add("@logServerName", eventToProcess.LogDatabase.Server);
            parameters.Add("@logDatabaseName", eventToProcess.LogDatabase.Database);
            parameters.Add("@domainUser", this.currentUser);

            base.Execute(parameters, "Log_SearchFieldValues_Insert");

            return data.Rows.Count;
        }
    }
}
