/*
 * Base for the log search helpers that build T-SQL text. The constructor takes the server of the
 * config database from the connection string and loads the mathematical operator list once, for
 * subclasses to read. FormatLogDatabaseString turns a log database into a table reference. If the
 * log database counts as local to the config server, the reference is a three-part name; otherwise
 * it is a four-part linked-server name. Both forms add WITH (NOLOCK).
 */
using VALRITO.Libraries.Common.Sql;
using VALRITO.Models.Generic.Base.SQL;
using VALRITO.Models.Generic.Base.SQL.AvailabilityGroups;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace CYNOVIK.Libraries.DAL.Log.Helpers
{
    internal class BaseLogDatabaseHelper
    {
        internal ServerInstance gallerelConfigDatabaseServer;
        internal string _connectionString;
        internal MathematicalOperators _mathematicalOperatorsContext;
        internal List<MathematicalOperator> _mathematicalOperators;

        internal BaseLogDatabaseHelper(string connectionString, string currentUser)
        {
            var gallerelConfigDatabase = new SqlConnectionStringBuilder(connectionString);
            // DataSource is the server part of the connection string, for example a host, or a
            // host and instance.
            gallerelConfigDatabaseServer = (ServerInstance)gallerelConfigDatabase.DataSource;
            _mathematicalOperatorsContext = new MathematicalOperators(connectionString, currentUser);
            // The operators are read once here and kept for the helper's lifetime, so later
            // changes to the operator table are not seen by an existing helper.
            _mathematicalOperators = _mathematicalOperatorsContext.SelectAll();
            _connectionString = connectionString;
        }

        internal string FormatLogDatabaseString(LogDatabase logDatabase, string tableAs)
        {
            MicrosoftSqlServerManager sqlServerManager = new MicrosoftSqlServerManager(_connectionString);
            ServerInstance serverToMake = this.gallerelConfigDatabaseServer;
            AvailabilityGroup availabilityGroup = sqlServerManager.GetAvailabilityGroup();
            ServerInstance logDatabaseServer = (ServerInstance)logDatabase.Server;
            bool isInAvailabilityGroup = false;
            // The names are compared only when the config server reports an availability group.
            // The config server name is taken without its port.
            if (availabilityGroup != null)
            {
                isInAvailabilityGroup = VALRITO.Libraries.Common.Generic.Strings.Compare(serverToMake.ToStringWithoutPortConfig(), logDatabaseServer, true);
            }

            // A log server also counts as local in two cases. One is a plain "localhost". The
            // other is "localhost\X", where X is the config server's own instance name. Example:
            // config server "SRV\INST" and log server "localhost\INST" gives the three-part form.
            if (isInAvailabilityGroup
                || (
                (
                    !logDatabaseServer.HasInstance()
                        &&
                    VALRITO.Libraries.Common.Generic.Strings.Compare(logDatabaseServer.GetHost(), "localhost", true)
                )
                    ||
                (
                    logDatabaseServer.HasInstance()
                        &&
                    serverToMake.HasInstance()
                        &&
                    VALRITO.Libraries.Common.Generic.Strings.Compare(logDatabaseServer, string.Format(@"localhost\{0}", serverToMake.GetInstance()), true)
                ))
                )
            {
                return string.Format("[{0}].[dbo].{1} WITH (NOLOCK)",
                            logDatabase.Database,
                            tableAs);
            }

            // Example: server "SQL02", database "Logs" and tableAs "[MonitorEvents] AS [ME]" give
            // "[SQL02].[Logs].[dbo].[MonitorEvents] AS [ME] WITH (NOLOCK)".
            return string.Format("[{0}].[{1}].[dbo].{2} WITH (NOLOCK)",
                            logDatabase.Server,
                            logDatabase.Database,
                            tableAs);
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a T-SQL string literal, for
        /// example it's becomes it''s. A null argument throws.
        /// </summary>
        internal static string MakeStringSafeForTSql(string searchValue)
        {
            return searchValue.Replace("'", "''");
        }
    }
}
