using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Log
{
    /// <summary>
    /// Data access for the comments written on events. Comments live in the log database of their
    /// event, so every procedure receives the log server and database names.
    /// </summary>
    public class Comments : DataAccess
    {
        public Comments(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }

        public List<Comment> SelectAllByEventId(Guid eventId, string server, string database)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@eventId", eventId);
            parameters.Add("@logServerName", server);
            parameters.Add("@logDatabaseName", database);

            using (var connection = GetSqlConnection())
            {
                return connection.Query<Comment>("Log_Comments_SelectAllByEventId", parameters, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        /// <summary>
        /// Writes the comment on its event; the current user is recorded as its author.
        /// </summary>
        public void Insert(Comment comment, string server, string database)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@eventId", comment.EventId);
            parameters.Add("@text", comment.Text);
            parameters.Add("@domainUser", this.currentUser);
            parameters.Add("@logServerName", server);
            parameters.Add("@logDatabaseName", database);

            base.Execute(parameters, "Log_Comments_Insert");
        }
    }
}
