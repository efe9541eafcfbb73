/*
 * Runs a fixed set of administrative report stored procedures and returns their rows as dynamic
 * objects. Each public method builds the same two parameters, @server and @database, and passes
 * them with a procedure name to the private Query helper. Query opens a connection, runs the
 * procedure and reads the whole result into memory before the connection is disposed. Because the
 * results are dynamic, each procedure alone decides the column names and shapes. Adding a report
 * means adding a method that follows this pattern with a new procedure name.
 */
using Dapper;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class AdminReports : CYNOVIK.Libraries.DAL.Base.DataAccess
    {
        /// <summary>
        /// The connection string and current user go straight to the base DataAccess constructor,
        /// and this class keeps no state of its own.
        /// </summary>
        public AdminReports(string connectionString, string currentUser) : base(connectionString, currentUser) { }

        /// <summary>
        /// Both arguments are passed through unchanged, including null, so any checking of server
        /// and database is left to the stored procedure.
        /// </summary>
        public System.Collections.Generic.IEnumerable<dynamic> Indexes_Not_In_Index_FileGroup(string server, string database)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@server", server);
            p.Add("@database", database);

            return Query(p, "cnfg_Admin_Reports_Indexes_Not_In_Index_FileGroup");
        }

        public System.Collections.Generic.IEnumerable<dynamic> Indexes_With_Fragmentation_Gt_10(string server, string database)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@server", server);
            p.Add("@database", database);

            return Query(p, "cnfg_Admin_Reports_Indexes_With_Fragmentation_Gt_10");
        }

        public System.Collections.Generic.IEnumerable<dynamic> Last_Backup_Taken(string server, string database)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@server", server);
            p.Add("@database", database);

            return Query(p, "cnfg_Admin_Reports_Last_Backup_Taken");
        }

        public System.Collections.Generic.IEnumerable<dynamic> Most_Blocked_Queries(string server, string database)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@server", server);
            p.Add("@database", database);

            return Query(p, "cnfg_Admin_Reports_Most_Blocked_Queries");
        }

        public System.Collections.Generic.IEnumerable<dynamic> Most_Expensive_Queries(string server, string database)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@server", server);
            p.Add("@database", database);

            return Query(p, "cnfg_Admin_Reports_Most_Expensive_Queries");
        }

        public System.Collections.Generic.IEnumerable<dynamic> Server_Resources(string server, string database)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@server", server);
            p.Add("@database", database);

            return Query(p, "cnfg_Admin_Reports_Server_Resources");
        }
        
        public System.Collections.Generic.IEnumerable<dynamic> Unused_Indexes(string server, string database)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@server", server);
            p.Add("@database", database);

            return Query(p, "cnfg_Admin_Reports_Unused_Indexes");
        }

        public System.Collections.Generic.IEnumerable<dynamic> System_Properties(string server, string database)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@server", server);
            p.Add("@database", database);

            return Query(p, "cnfg_Admin_Reports_System_Properties");
        }

        /// <summary>
        /// buffered: true makes Dapper read every row into memory before returning, which is why
        /// the result can be returned from inside the using block; an unbuffered sequence would be
        /// read after the connection is disposed and would fail.
        /// </summary>
        private System.Collections.Generic.IEnumerable<dynamic> Query(DynamicParameters p, string procedureName)
        {
            using (SqlConnection cn = GetSqlConnection())
            {
                return cn.Query(procedureName, p, buffered: true, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
