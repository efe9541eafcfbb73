using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Config
{

    /// <summary>
    /// This component is used to retrieve raw data related to the monitor agent configuration from the database.
    /// </summary>
    public class MonitorAgentConfigurationBackups : DynamicDataAccess<MonitorAgentConfigurationBackup>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MonitorAgentConfigurationBackups" /> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="currentUser">The domain name of the currentUser user.</param>
        public MonitorAgentConfigurationBackups(string connectionString, string currentUser) : base(connectionString, currentUser, ConfigItemTypes.MonitorAgentConfigurationBackup) { }

        /// <summary>
        /// Selects from the <see cref="MonitorAgentConfigurationBackup">MonitorAgentConfigurationBackups</see>, using dynamic queries.
        /// </summary>
        /// <param name="select">The item select box.</param>
        /// <param name="queryWhere">The query conditions.</param>
        /// <param name="limitResult">The limit result.</param>
        /// <returns>
        /// The selected <see cref="MonitorAgentConfigurationBackup">MonitorAgentConfigurationBackups</see>.
        /// </returns>
        public List<MonitorAgentConfigurationBackup> Select(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult)
        {
            return SelectInternal(select, queryWhere, limitResult, QueryRaw);
        }

        /// <summary>
        /// Execute query against database.
        /// </summary>
        /// <param name="sql">The SQL query to run.</param>
        /// <param name="p">The parameters.</param>
        /// <param name="select">The select filter.</param>
        /// <returns>
        /// The selected Monitor Agent Configuration Backups.
        /// </returns>
        private List<MonitorAgentConfigurationBackup> QueryRaw(string sql, DynamicParameters p, ItemSelect select)
        {
            MonitorAgentConfigurationBackup current = null;
            var retVal = new List<MonitorAgentConfigurationBackup>();

            using (SqlConnection conn = this.GetSqlConnection())
            {
                // The agent is joined only when Agent is among the included types. Otherwise each
                // row maps to a backup with no agent attached.
                if (select.Included != null && select.Included.Any(i => i.Type == ConfigItemTypes.Agent))
                {
                    // The list returned by Query is discarded; retVal, filled inside the callback,
                    // is the result. The SQL must contain a MonitorAgentId column, and the columns
                    // from it onward are mapped to the agent.
                    _ = conn.Query<MonitorAgentConfigurationBackup, MonitorAgent, MonitorAgentConfigurationBackup>(sql, (a, ma) =>
                    {
                        // Rows for one backup must arrive next to each other. A repeated id is
                        // merged only when it directly follows its own earlier row, and only the
                        // first row's agent is kept.
                        if (current == null || current.MonitorAgentConfigurationBackupId != a.MonitorAgentConfigurationBackupId)
                        {
                            a.MonitorAgent = ma;
                            retVal.Add(a);
                            current = a;
                        }
                        // below is needed to pull multiple rows instead of one
                        // Source: https://github.com/StackExchange/Dapper/issues/193
                        return current;
                    }, p,
                        null,
                        buffered: true,
                        splitOn: "MonitorAgentId",
                        commandTimeout: null,
                        commandType: CommandType.Text);

                    return retVal;
                }
                else
                {
                    return conn.Query<MonitorAgentConfigurationBackup>(sql, p,
                        null,
                        buffered: true,
                        commandTimeout: null,
                        commandType: CommandType.Text).ToList();
                }
            }
        }

        /// <summary>
        /// Inserts a new <see cref="MonitorAgentConfigurationBackup"/>
        /// </summary>
        /// <param name="monitorAgentConfigurationBackup">The <see cref="MonitorAgentConfigurationBackup"/> to instert.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        /// <returns>The inserted <see cref="MonitorAgentConfigurationBackup"/>.</returns>
        public MonitorAgentConfigurationBackup Insert(MonitorAgentConfigurationBackup monitorAgentConfigurationBackup, Guid correlationId)
        {
            MonitorAgentConfigurationBackup insertedItem;
            // Required joins an ambient transaction if one exists. If the procedure call throws,
            // Complete is skipped and disposing the scope rolls the insert back.
            using (TransactionScope conn = new TransactionScope(TransactionScopeOption.Required))
            {
                var p = new DynamicParameters();
                // MonitorAgent must be set on the backup, or this throws before the transaction
                // touches the database.
                p.Add("@monitorAgentId", monitorAgentConfigurationBackup.MonitorAgent.MonitorAgentId);
                p.Add("@configuration", monitorAgentConfigurationBackup.Configuration);
                p.Add("@hash", monitorAgentConfigurationBackup.Hash);
                p.Add("@size", monitorAgentConfigurationBackup.Size);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);

                // The procedure is expected to return the inserted row; if it returns none, null
                // is committed and returned.
                insertedItem = this.Query(p, "cnfg_MonitorAgentConfigurationBackups_Insert").FirstOrDefault();

                conn.Complete();
            }
            return insertedItem;
        }


        /// <summary>
        /// Selects the <see cref="MonitorAgentConfigurationBackup" />s that match the provided Id.
        /// </summary>
        /// <param name="monitorAgentConfigurationBackupId">The monitor agent configuration backup identifier.</param>
        /// <returns>
        /// The selected <see cref="MonitorAgentConfigurationBackup" />s.
        /// </returns>
        public MonitorAgentConfigurationBackup SelectById(int monitorAgentConfigurationBackupId)
        {
            var p = new DynamicParameters();
            p.Add("@monitorAgentConfigurationBackupId", monitorAgentConfigurationBackupId);
            // Returns null when no backup has this id.
            return this.Query(p, "cnfg_MonitorAgentConfigurationBackups_SelectById").FirstOrDefault();
        }

        /// <summary>
        /// Selects all light with only the latest backup for each agent.
        /// </summary>
        /// <returns></returns>
        public List<MonitorAgentConfigurationBackup> SelectAllLightLatest()
        {
            // The procedure is called with no parameters.
            return this.Query(null, "cnfg_MonitorAgentConfigurationBackups_SelectAllLightLatest");
        }

        /// <summary>
        /// Runs a stored procedure and folds consecutive rows with the same backup id into one
        /// item.
        /// </summary>
        private List<MonitorAgentConfigurationBackup> Query(DynamicParameters p, string procedureName)
        {
            MonitorAgentConfigurationBackup current = null;
            var monitorAgentConfigurationBackups = new List<MonitorAgentConfigurationBackup>();
            using (SqlConnection conn = this.GetSqlConnection())
            {
                // Unlike QueryRaw, this path always maps the agent, with the split on
                // MonitorAgentId, so every procedure used here must return that column.
                _ = conn.Query<MonitorAgentConfigurationBackup, MonitorAgent, MonitorAgentConfigurationBackup>(procedureName, (a, ma) =>
                {
                    if (current == null || current.MonitorAgentConfigurationBackupId != a.MonitorAgentConfigurationBackupId)
                    {
                        monitorAgentConfigurationBackups.Add(a);
                        current = a;
                    }
                    // A null agent keeps any agent taken from an earlier row of the same backup. A
                    // later non-null agent replaces it, so the last one read wins.
                    if (ma != null)
                    {
                        current.MonitorAgent = ma;
                    }
                    // below is needed to pull multiple rows instead of one
                    // Source: https://github.com/StackExchange/Dapper/issues/193
                    return current;
                }, p,
                        null,
                        buffered: true,
                        splitOn: "MonitorAgentId",
                        commandTimeout: null,
                        commandType: CommandType.StoredProcedure);
            }
            return monitorAgentConfigurationBackups;
        }
    }
}
