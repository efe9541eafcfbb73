/*
 * Reads and writes time interval configuration records through stored procedures, and keeps each
 * configuration's set of linked time intervals in step. Every read goes through the private Query,
 * which maps joined rows into configurations that each carry a collection of intervals. Insert and
 * Update run inside a TransactionScope. Insert writes the header first to get its id, then adds
 * one link row per interval. Update removes all existing links, re-adds the current ones and then
 * updates the header. Connections and commands come from the DataAccess base, and currentUser is
 * passed as @domainUser on every write.
 */
namespace CYNOVIK.Libraries.DAL.Config
{
    using Base;

    using Dapper;

    using CYNOVIK.Libraries.Model.Config;
    using System = global::System;

    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Transactions;

    public class TimeIntervalConfigurations : DataAccess
    {
        #region Constructors
        public TimeIntervalConfigurations(string connectionString, string currentUser) : base(connectionString, currentUser) { }
        #endregion

        public TimeIntervalConfig SelectById(int timeIntervalConfigId)
        {
            var p = new DynamicParameters();
            p.Add("@timeIntervalConfigId", timeIntervalConfigId);

            // Query can yield several configurations; only the first is returned, or null when the
            // procedure returns no rows.
            return Query(p, "cnfg_TimeIntervalConfigs_SelectByKey").FirstOrDefault();
        }


        public TimeIntervalConfig SelectByName(string name)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", name);

            return Query(p, "cnfg_TimeIntervalConfigs_SelectByName").FirstOrDefault();
        }


        /// <summary>
        /// includeDeleted may be null and is then sent as a null parameter value; no paging
        /// parameters are passed, unlike the overload below.
        /// </summary>
        public IEnumerable<TimeIntervalConfig> SelectAll(bool? includeDeleted)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_TimeIntervalConfigs_SelectAll");
        }

        public IList<TimeIntervalConfig> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            // Optional parameters are added only when given, so the procedure's own defaults apply
            // otherwise. An empty filter is omitted but a whitespace-only filter such as "  " is
            // sent, whereas orderBy is omitted when it is empty or whitespace.
            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }

            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_TimeIntervalConfigs_SelectAll").ToList();
        }

        public int CountAll(bool includeDeleted, string filter = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }

           return Count(p, "cnfg_TimeIntervalConfigs_CountAll");
        }


        public TimeIntervalConfig SelectByMessageView(int messageViewId, bool includeDeleted)
        {
            var p = new DynamicParameters();
            p.Add("@messageViewId", messageViewId);
            p.Add("@includeDeleted", includeDeleted);

            // Returns the first configuration mapped for the message view, or null when none
            // matches.
            return Query(p, "cnfg_TimeIntervalConfigs_SelectByMessageViewId").FirstOrDefault();
        }


        public TimeIntervalConfig Insert(TimeIntervalConfig timeIntervalConfig)
        {
            var p = new DynamicParameters();
            p.Add("@name", timeIntervalConfig.Name);
            p.Add("@description", timeIntervalConfig.Description);
            p.Add("@allowDetailedTimeSearch", timeIntervalConfig.AllowDetailedTimeSearch);
            p.Add("@domainUser", currentUser);

            // Complete is reached only if the header insert and every link insert return without
            // throwing; otherwise disposing the scope without Complete rolls back the ambient
            // transaction.
            using (var tscope = new TransactionScope(TransactionScopeOption.Required))
            {
                var result = Query(p, "cnfg_TimeIntervalConfigs_Insert").FirstOrDefault();

                // The link rows need the id generated by the insert, so it is copied onto the
                // caller's object before the intervals are written. The caller's object, not the
                // query result, is what gets returned.
                timeIntervalConfig.TimeIntervalConfigId = result.TimeIntervalConfigId;

                // A null or empty interval list inserts only the header.
                if (timeIntervalConfig.TimeIntervals != null && timeIntervalConfig.TimeIntervals.Count > 0)
                {
                    InsertTimeIntervalsInTimeIntervalConfig(timeIntervalConfig);
                }

                tscope.Complete();
            }

            return timeIntervalConfig;
        }


        public TimeIntervalConfig Update(TimeIntervalConfig timeIntervalConfig)
        {
            var p = new DynamicParameters();
            p.Add("@timeIntervalConfigId", timeIntervalConfig.TimeIntervalConfigId);
            p.Add("@name", timeIntervalConfig.Name);
            p.Add("@description", timeIntervalConfig.Description);
            p.Add("@allowDetailedTimeSearch", timeIntervalConfig.AllowDetailedTimeSearch);
            p.Add("@isDeleted", timeIntervalConfig.IsDeleted);
            p.Add("@domainUser", currentUser);

            using (var tscope = new TransactionScope(TransactionScopeOption.Required))
            {
                // Links are replaced wholesale rather than compared: every existing link for this
                // id is deleted first, so a null or empty TimeIntervals leaves the configuration
                // with no intervals.
                DeleteTimeIntervalsFromTimeIntervalConfig(timeIntervalConfig);

                if (timeIntervalConfig.TimeIntervals != null && timeIntervalConfig.TimeIntervals.Count > 0)
                {
                    InsertTimeIntervalsInTimeIntervalConfig(timeIntervalConfig);
                }

                // The header update runs last and its returned row replaces the local reference.
                // The caller therefore gets the record as read back by Query, with intervals
                // mapped from that result set, or null if the procedure returns no rows. p was
                // filled from the input object before this point.
                timeIntervalConfig = Query(p, "cnfg_TimeIntervalConfigs_Update").FirstOrDefault();

                tscope.Complete();
            }

            return timeIntervalConfig;
        }


        /// <summary>
        /// Sends only the id and the current user; this class removes no link rows before the call.
        /// </summary>
        public void Delete(TimeIntervalConfig timeIntervalConfig)
        {
            var p = new DynamicParameters();
            p.Add("@timeIntervalConfigId", timeIntervalConfig.TimeIntervalConfigId);
            p.Add("@domainUser", currentUser);

            Execute(p, "cnfg_TimeIntervalConfigs_Delete");
        }


        private void InsertTimeIntervalsInTimeIntervalConfig(TimeIntervalConfig timeIntervalConfig)
        {
            var parameters = new List<SqlParameter>();

            // Each interval gets its own connection and command, so N intervals mean N separate
            // procedure calls.
            foreach (var timeInterval in timeIntervalConfig.TimeIntervals)
            {
                // New SqlParameter objects are built on every pass because one SqlParameter
                // instance can't sit in two commands' parameter collections. The shared list is
                // cleared and refilled so it holds just this row's three values.
                SqlParameter p1 = new SqlParameter("@timeIntervalConfigId", SqlDbType.Int);
                SqlParameter p2 = new SqlParameter("@timeIntervalId", SqlDbType.Int);
                SqlParameter p3 = new SqlParameter("@domainUser", SqlDbType.VarChar);
                p1.Value = timeIntervalConfig.TimeIntervalConfigId;
                p2.Value = timeInterval.TimeIntervalId;
                p3.Value = currentUser;

                parameters.Clear();
                parameters.Add(p1);
                parameters.Add(p2);
                parameters.Add(p3);

                using (SqlConnection c = GetSqlConnection())
                {
                    using (SqlCommand comm = GetSqlCommand(c, "cnfg_TimeIntervalsInTimeIntervalConfigs_Insert", parameters))
                    {
                        comm.ExecuteNonQuery();
                    }
                }
            }
        }


        /// <summary>
        /// One call removes every link row for the configuration id. Update runs this before
        /// re-inserting, so only the newly inserted set remains.
        /// </summary>
        private void DeleteTimeIntervalsFromTimeIntervalConfig(TimeIntervalConfig timeIntervalConfig)
        {
            SqlParameter p1 = new SqlParameter("@timeIntervalConfigId", SqlDbType.Int);
            SqlParameter p2 = new SqlParameter("@domainUser", SqlDbType.VarChar);
            p1.Value = timeIntervalConfig.TimeIntervalConfigId;
            p2.Value = currentUser;

            var parameters = new List<SqlParameter> { p1, p2 };

            using (var sqlConnection = GetSqlConnection())
            using (var comm = GetSqlCommand(sqlConnection, "cnfg_TimeIntervalsInTimeIntervalConfigs_DeleteByTimeIntervalConfigKey", parameters))
            {
                comm.ExecuteNonQuery();
            }
        }


        #region Private Methods
        /// <summary>
        /// Dapper splits each row into a configuration part and an interval part at the splitOn
        /// columns. Rows for one configuration must arrive next to each other, because a new
        /// configuration starts whenever the id differs from the previous row's. Example: rows
        /// (config 1, interval 5), (config 1, interval 7), (config 2, no interval) give two
        /// configurations: the first holds 5 and 7, the second an empty collection.
        /// </summary>
        private IEnumerable<TimeIntervalConfig> Query(DynamicParameters p, string procedureName)
        {
            TimeIntervalConfig currentTimeIntervalConfig = null;
            var timeIntervalConfigs = new List<TimeIntervalConfig>();

            using (var sqlConnection = GetSqlConnection())
            {
                sqlConnection.Query<TimeIntervalConfig, TimeInterval, TimeIntervalConfig>(procedureName, (tic, ti) =>
                    {
                        // A row object whose id matches the current configuration is dropped after
                        // its interval is taken, and its own TimeIntervals stays unset.
                        if (currentTimeIntervalConfig == null || currentTimeIntervalConfig.TimeIntervalConfigId != tic.TimeIntervalConfigId)
                        {
                            tic.TimeIntervals = new System.Collections.ObjectModel.Collection<TimeInterval>();
                            timeIntervalConfigs.Add(tic);

                            currentTimeIntervalConfig = tic;
                        }

                        // ti is null when the row carries no interval, as for a configuration
                        // without links. An interval id already present in the current
                        // configuration is skipped, so repeated join rows don't add it twice.
                        if (ti != null && !currentTimeIntervalConfig.TimeIntervals.Any(timeInterval => timeInterval.TimeIntervalId == ti.TimeIntervalId))
                        {
                            currentTimeIntervalConfig.TimeIntervals.Add(ti);
                        }

                        return tic;
                    },
                    param: p,
                    commandType: CommandType.StoredProcedure,
                    splitOn: "TimeIntervalId,TimeIntervalConfigId,");
            }

            // Dapper's default buffered read runs the callback for every row before Query returns,
            // so the list is complete once the connection is disposed. The callback's return
            // values are not used.
            return timeIntervalConfigs;
        }
        #endregion

        #region Deprecated
        /// <summary>
        /// Marked obsolete with error set to true, so any call fails to compile; it only forwards
        /// to SelectById.
        /// </summary>
        [System.Obsolete("Use SelectById", true)]
        public TimeIntervalConfig SelectByKey(int timeIntervalConfigId)
        {
            return SelectById(timeIntervalConfigId);
        }
        #endregion

    }
}
