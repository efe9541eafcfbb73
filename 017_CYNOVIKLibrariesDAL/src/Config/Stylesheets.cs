/*
 * Reads and writes stylesheet records and their links to message types through stored procedures,
 * using Dapper over connections supplied by the DataAccess base class. The select methods fill
 * DynamicParameters and hand them to Query, which maps each joined row to a Stylesheet plus an
 * optional MessageType and merges adjacent rows that share a StylesheetId into one object;
 * QueryLight maps flat rows with no message types. Insert and Update wrap the stylesheet procedure
 * and the link helpers in one TransactionScope, and Update deletes every link before writing the
 * new ones. Each write sends currentUser as @domainUser.
 */
#region

using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System;
using System.Linq;
using System.Transactions;
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;

#endregion

namespace CYNOVIK.Libraries.DAL.Config
{
    public class Stylesheets : DataAccess
    {
        #region Constructor

        public Stylesheets(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }

        #endregion

        #region Public Functions

        public IList<Stylesheet> SelectAll(bool includeDeleted)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            return Query(p, "cnfg_Stylesheets_SelectAll").ToList();
        }

        /// <summary>
        /// Calls the same procedure as the unpaged overload but adds paging. Filter is sent only
        /// when non-empty and orderBy only when not whitespace, so the procedure's own defaults
        /// apply otherwise; for example a filter of " " is sent while an orderBy of " " is not.
        /// </summary>
        public IList<Stylesheet> SelectAll(bool includeDeleted, int numberOfItems, int page,
            string filter = "", string orderBy = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }
            return Query(p, "cnfg_Stylesheets_SelectAll").ToList();
        }

        /// <summary>
        /// Applies the same filter rule as the paged SelectAll, so a count taken with the same
        /// filter and includeDeleted value is built from the same parameters as the pages.
        /// </summary>
        public int CountAll(bool includeDeleted, string filter = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }
            return Count(p, "cnfg_Stylesheets_CountAll");
        }

        public virtual IList<Stylesheet> SelectAllForMessageTypeByKey(int messageTypeId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@messageTypeId", messageTypeId);
            return Query(parameters, "cnfg_StyleSheets_SelectAllForMessageTypeByKey").ToList();
        }

        /// <summary>
        /// Same parameters and mapping as SelectAllForMessageTypeByKey; only the procedure called
        /// differs.
        /// </summary>
        public virtual IList<Stylesheet> SelectAllForMessageTypeByKeyNoXslt(int messageTypeId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@messageTypeId", messageTypeId);
            return Query(parameters, "cnfg_StyleSheets_SelectAllForMessageTypeByKey_NoXslt").ToList();
        }

        /// <summary>
        /// Uses QueryLight, so the returned stylesheets do not get a MessageTypes list from this
        /// code.
        /// </summary>
        public virtual IList<Stylesheet> SelectLightByMessageType(int messageTypeId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@messageTypeId", messageTypeId);
            return QueryLight(parameters, "cnfg_StyleSheets_SelectLightByMessageType").ToList();
        }

        /// <summary>
        /// The true flag makes any call to this method a compile error; it only forwards to
        /// SelectById.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public virtual Stylesheet SelectByKey(int stylesheetId)
        {
            return SelectById(stylesheetId);
        }

        public Stylesheet SelectById(int stylesheetId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@stylesheetId", stylesheetId);
            // Returns null when the procedure yields no row.
            return Query(parameters, "cnfg_StyleSheets_SelectByKey").FirstOrDefault();
        }

        public virtual Stylesheet SelectByName(string name)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@stylesheetName", name);
            return Query(parameters, "cnfg_Stylesheets_SelectByName").FirstOrDefault();
        }

        public virtual void Delete(Stylesheet stylesheet)
        {
            using (var connection = GetSqlConnection())
            {
                var parameters = new DynamicParameters();
                parameters.Add("@stylesheetId", stylesheet.StylesheetId);
                parameters.Add("@domainUser", currentUser);

                using (var ts = new TransactionScope(TransactionScopeOption.Required))
                {
                    // The affected-row count is discarded; Complete is reached only if Execute
                    // does not throw.
                    var ignore = connection.Execute(@"cnfg_Stylesheets_Delete", parameters
                        , commandType: CommandType.StoredProcedure);
                    ts.Complete();
                }
            }
        }

        public Stylesheet Insert(Stylesheet stylesheet)
        {

            var parameters = new DynamicParameters();
            parameters.Add("@name", stylesheet.Name);
            parameters.Add("@description", stylesheet.Description);
            parameters.Add("@template", stylesheet.Template);
            parameters.Add("@templateType", stylesheet.TemplateType);
            parameters.Add("@domainUser", currentUser);


            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                // The insert procedure's result is read through Query, so only its StylesheetId is
                // used afterwards.
                var stylesheetResult = Query(parameters, "cnfg_Stylesheets_Insert").FirstOrDefault();

                if (stylesheet.MessageTypes != null && stylesheet.MessageTypes.Count > 0)
                {
                    // The new key is copied onto the caller's object so
                    // InsertMessageTypesInStylesheet writes link rows against it.
                    stylesheet.StylesheetId = stylesheetResult.StylesheetId;
                    InsertMessageTypesInStylesheet(stylesheet);

                }

                var newParameters = new DynamicParameters();
                newParameters.Add("@stylesheetId", stylesheetResult.StylesheetId);
                // The stylesheet is reloaded by key, so the returned object, not the one passed
                // in, carries the stored values and message types as the database now holds them.
                stylesheet = Query(newParameters, "cnfg_Stylesheets_SelectByKey").FirstOrDefault();
             
                // Without Complete the scope rolls back on dispose, undoing the insert and the
                // links together.
                ts.Complete();
            }

            return stylesheet;
        }

        public Stylesheet Update(Stylesheet stylesheet)
        {

            var parameters = new DynamicParameters();
            parameters.Add("@stylesheetId", stylesheet.StylesheetId);
            parameters.Add("@name", stylesheet.Name);
            parameters.Add("@description", stylesheet.Description);
            parameters.Add("@template", stylesheet.Template);
            parameters.Add("@templateType", stylesheet.TemplateType);
            parameters.Add("@isActive", stylesheet.IsActive);
            parameters.Add("@isDeleted", stylesheet.IsDeleted);
            parameters.Add("@domainUser", currentUser);

            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                // All existing links are removed first, so a null or empty MessageTypes list
                // leaves the stylesheet with no message types after the update.
                DeleteMessageTypesFromStylesheet(stylesheet);

                if (stylesheet.MessageTypes != null && stylesheet.MessageTypes.Count > 0)
                {
                    InsertMessageTypesInStylesheet(stylesheet);

                }

                // The stylesheet row itself is updated after the links are rewritten, and its
                // returned row becomes the method result.
                var stylesheetResult = Query(parameters, "cnfg_Stylesheets_Update").FirstOrDefault();

                ts.Complete();

                return stylesheetResult;
            }
        }

        #endregion

        #region Protected Functions
        /// <summary>
        /// Uses a raw SqlCommand from GetSqlCommand instead of Dapper, on its own connection,
        /// executed inside whatever scope the caller opened.
        /// </summary>
        protected virtual void DeleteMessageTypesFromStylesheet(Stylesheet stylesheet)
        {
            var pStylesheetId = new SqlParameter("@stylesheetId", SqlDbType.Int);
            var pUser = new SqlParameter("@domainUser", SqlDbType.VarChar);
            pStylesheetId.Value = stylesheet.StylesheetId;
            pUser.Value = currentUser;

            using (var connection = GetSqlConnection())
            {
                using (var cmd = GetSqlCommand(connection, "cnfg_StyleSheetsInMessageTypes_DeleteByStylesheetKey",
                    new List<SqlParameter> { pStylesheetId, pUser }))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs one insert procedure call per message type, each on a new connection; an empty list
        /// makes no calls, and a null list throws in the foreach.
        /// </summary>
        protected virtual void InsertMessageTypesInStylesheet(Stylesheet stylesheet)
        {
            var parameters = new List<SqlParameter>();
            foreach (var messageType in stylesheet.MessageTypes)
            {
                var pStylesheetId = new SqlParameter("@stylesheetId", SqlDbType.Int);
                var pMessageTypeId = new SqlParameter("@messageTypeId", SqlDbType.Int);
                var pUser = new SqlParameter("@domainUser", SqlDbType.VarChar);
                pStylesheetId.Value = stylesheet.StylesheetId;
                pMessageTypeId.Value = messageType.MessageTypeId;
                pUser.Value = currentUser;
                // The same list object is reused, so it is cleared and refilled with fresh
                // parameters before each command.
                parameters.Clear();
                parameters.Add(pStylesheetId);
                parameters.Add(pMessageTypeId);
                parameters.Add(pUser);

                using (var connection = GetSqlConnection())
                {
                    using (var cmd = GetSqlCommand(connection, "cnfg_StyleSheetsInMessageTypes_Insert",
                        parameters))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Merging depends on the procedure returning rows for one stylesheet next to each other.
        /// For example rows (1,A), (1,B), (2,no type) give two objects: stylesheet 1 with [A, B]
        /// and stylesheet 2 with an empty list. If rows for stylesheet 1 were split by another id,
        /// it would appear twice.
        /// </summary>
        protected IEnumerable<Stylesheet> Query(DynamicParameters p, string procedureName)
        {
            Stylesheet current = null;
            var stylesheets = new List<Stylesheet>();
            using (var connection = GetSqlConnection())
            {
                // Columns from MessageTypeId onward are mapped to the MessageType; earlier columns
                // go to the Stylesheet.
                connection.Query<Stylesheet, MessageType, Stylesheet>(procedureName, (s, mt) =>
                {
                    if (current == null || current.StylesheetId != s.StylesheetId)
                    {
                        s.MessageTypes = new List<MessageType>();
                        stylesheets.Add(s);
                        current = s;
                    }
                    // Skipping a null type keeps a stylesheet without links in the result with an
                    // empty list.
                    if (mt != null)
                    {
                        current.MessageTypes.Add(mt);
                    }
                    return current;
                }, p, splitOn: "MessageTypeId", commandType: CommandType.StoredProcedure);
            }
            // Dapper's Query is buffered by default, so every callback has run before the
            // connection closes; its own return value is ignored and the list built by the
            // callback is returned.
            return stylesheets;
        }

        internal IEnumerable<Stylesheet> QueryLight(DynamicParameters p, string procedureName)
        {
            using (var connection = GetSqlConnection())
            {
                // Buffering reads all rows before the connection is disposed on return; a deferred
                // sequence would be read after the connection closed.
                return connection.Query<Stylesheet>(procedureName, p, buffered: true,
                    commandType: CommandType.StoredProcedure);
            }
        }

        #endregion
    }
}
