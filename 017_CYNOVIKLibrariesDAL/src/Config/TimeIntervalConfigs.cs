/*
 * Reads and writes time interval configurations through stored procedures. Dapper handles selects,
 * counts and deletes, while raw SqlCommand objects write the link rows that attach time intervals
 * to a configuration. Every select goes through the private Query helper, which folds joined rows
 * into configurations, each holding its collection of intervals. Insert and Update run inside a
 * TransactionScope so the configuration row and its link rows commit or roll back together, and
 * Update deletes all existing links before re-adding the current list. The domainUser given to the
 * constructor is sent with every write.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Table cnfg_TimeIntervalConfigs data access
    /// </summary>
    public class TimeIntervalConfigs : DataAccess
    {
        private readonly string domainUser;

        /// <summary>
        /// Passes a null connection string to the base class and leaves domainUser null.
        /// </summary>
        public TimeIntervalConfigs() : base(null)
        {
        }

        public TimeIntervalConfigs(string connectionString, string domainUser)
            : base(connectionString)
        {
            this.domainUser = domainUser;
        }

        public TimeIntervalConfig SelectByKey(int key)
        {
            DynamicParameters p = new DynamicParameters();

            p.Add("@timeIntervalConfigId", key);

            // FirstOrDefault yields null when the procedure returns no row for the key.
            return Query(p, "cnfg_TimeIntervalConfigs_SelectByKey").FirstOrDefault();
        }

        public TimeIntervalConfig SelectByName(string name)
        {
            DynamicParameters p = new DynamicParameters();

            p.Add("@name", name);

            return Query(p, "cnfg_TimeIntervalConfigs_SelectByName").FirstOrDefault();
        }

        /// <summary>
        /// A null includeDeleted is sent to the procedure as a database null rather than being left
        /// out.
        /// </summary>
        public IEnumerable<TimeIntervalConfig> SelectAll(bool? includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();

            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_TimeIntervalConfigs_SelectAll");
        }

        public IList<TimeIntervalConfig> SelectAll(bool includeDeleted, int numberOfItems, int page, string s = "")
        {
            DynamicParameters p = new DynamicParameters();

            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            if (!string.IsNullOrEmpty(s))
            {
                p.Add("@s", s);
            }

            return Query(p, "cnfg_TimeIntervalConfigs_SelectAll").ToList();
        }

        public int CountAll(bool includeDeleted, string s = "")
        {
            DynamicParameters p = new DynamicParameters();

            p.Add("@includeDeleted", includeDeleted);
            if (!string.IsNullOrEmpty(s))
            {
                p.Add("@s", s);
            }

            return Count(p, "cnfg_TimeIntervalConfigs_CountAll");
        }
        public TimeIntervalConfig SelectByMessageView(int messageViewId,bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();

            p.Add("@messageViewId", messageViewId);
            p.Add("@includeDeleted", includeDeleted);
            return Query(p, "cnfg_TimeIntervalConfigs_SelectByMessageViewId").FirstOrDefault();
        }

       public TimeIntervalConfig Insert(TimeIntervalConfig timeIntervalConfig)
        {
            DynamicParameters p = new DynamicParameters();

       
            p.Add("@name", timeIntervalConfig.Name);
              p.Add("@description", timeIntervalConfig.Description);
            p.Add("@allowDetailedTimeSearch", timeIntervalConfig.AllowDetailedTimeSearch);
            p.Add("@domainUser", this.domainUser);

            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                // If the procedure returns no row, the next line throws and the scope is disposed
                // without Complete, so the work rolls back.
                TimeIntervalConfig newTimeIntervalConfig = Query(p, "cnfg_TimeIntervalConfigs_Insert").FirstOrDefault();
                // Copies the generated id onto the caller's object because the link rows below are
                // keyed by it; the caller's object, not the re-read row, is what gets returned.
                timeIntervalConfig.TimeIntervalConfigId = newTimeIntervalConfig.TimeIntervalConfigId;
                if ((timeIntervalConfig.TimeIntervals != null) && (timeIntervalConfig.TimeIntervals.Count > 0))
                {
                    InsertTimeIntervalsInTimeIntervalConfig(timeIntervalConfig);
                }

                // Commits only when reached; an exception in either procedure call skips it and
                // the scope rolls everything back on dispose.
                transactionScope.Complete();
            }

            return timeIntervalConfig;
        }

        public TimeIntervalConfig Update(TimeIntervalConfig timeIntervalConfig)
        {
            DynamicParameters p = new DynamicParameters();

            p.Add("@timeIntervalConfigId", timeIntervalConfig.TimeIntervalConfigId);
            p.Add("@name", timeIntervalConfig.Name);
            p.Add("@description", timeIntervalConfig.Description);
            p.Add("@allowDetailedTimeSearch", timeIntervalConfig.AllowDetailedTimeSearch);
            p.Add("@isDeleted", timeIntervalConfig.IsDeleted);
            p.Add("@domainUser", this.domainUser);

            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                //Delete existing time intervals of the config before adding new ones
                DeleteTimeIntervalsFromTimeIntervalConfig(timeIntervalConfig);
                //Add again all time intervals
                if ((timeIntervalConfig.TimeIntervals != null) && (timeIntervalConfig.TimeIntervals.Count > 0))
                {
                    // Links are rebuilt before the config row is updated, all inside the same
                    // scope, so a failure in either step undoes both.
                    InsertTimeIntervalsInTimeIntervalConfig(timeIntervalConfig);
                }
                // Replaces the local variable with the row the procedure returns, so the caller
                // gets the re-read configuration, or null if no row came back, instead of the
                // object it passed in.
                timeIntervalConfig = Query(p, "cnfg_TimeIntervalConfigs_Update").FirstOrDefault();

                transactionScope.Complete();
            }
            return timeIntervalConfig;
        }

        /// <summary>
        /// Runs one command on its own connection per interval, so a config with three intervals
        /// makes three separate calls to the link procedure.
        /// </summary>
        protected virtual void InsertTimeIntervalsInTimeIntervalConfig(TimeIntervalConfig timeIntervalConfig)
        {

            List<SqlParameter> parameters = new List<SqlParameter>();

            foreach (TimeInterval timeInterval in timeIntervalConfig.TimeIntervals)
            {
                SqlParameter parameterTimeIntervalConfigId = new SqlParameter("@timeIntervalConfigId", SqlDbType.Int);
                SqlParameter parameterTimeIntervalId = new SqlParameter("@timeIntervalId", SqlDbType.Int);
                SqlParameter parameterDomainUser = new SqlParameter("@domainUser", SqlDbType.VarChar);
                parameterTimeIntervalConfigId.Value = timeIntervalConfig.TimeIntervalConfigId;
                parameterTimeIntervalId.Value = timeInterval.TimeIntervalId;
                parameterDomainUser.Value = domainUser;

                // The list is reused across iterations; without clearing it, the second call would
                // carry six parameters.
                parameters.Clear();

                parameters.Add(parameterTimeIntervalConfigId);
                parameters.Add(parameterTimeIntervalId);
                parameters.Add(parameterDomainUser);

                using (SqlConnection connection = GetSqlConnection())
                {
                    using (SqlCommand cmd = GetSqlCommand(connection, "cnfg_TimeIntervalsInTimeIntervalConfigs_Insert", parameters))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

            }

        }

        /// <summary>
        /// Removes every link for the config id, whatever the object's TimeIntervals list holds.
        /// </summary>
        protected virtual void DeleteTimeIntervalsFromTimeIntervalConfig(TimeIntervalConfig timeIntervalConfig)
        {


            SqlParameter parameterTimeIntervalConfigId = new SqlParameter("@timeIntervalConfigId", SqlDbType.Int);
            SqlParameter parameterDomainUser = new SqlParameter("@domainUser", SqlDbType.VarChar);
            parameterTimeIntervalConfigId.Value = timeIntervalConfig.TimeIntervalConfigId;
            parameterDomainUser.Value = domainUser;

            using (SqlConnection connection = GetSqlConnection())
            {
                using (SqlCommand cmd = GetSqlCommand(connection, "cnfg_TimeIntervalsInTimeIntervalConfigs_DeleteByTimeIntervalConfigKey", new List<SqlParameter>() {parameterTimeIntervalConfigId, parameterDomainUser }))
                {
                    cmd.ExecuteNonQuery();
                }
            }

        }
        /// <summary>
        /// Only the id and domainUser are sent; the rest of the object is ignored.
        /// </summary>
        public void Delete(TimeIntervalConfig timeIntervalConfig)
        {
            DynamicParameters p = new DynamicParameters();

            p.Add("@timeIntervalConfigId", timeIntervalConfig.TimeIntervalConfigId);
            p.Add("@domainUser", this.domainUser);

            Execute(p, "cnfg_TimeIntervalConfigs_Delete");
        }
        private int Count(DynamicParameters p, string procedureName)
        {
            int count = 0;
            using (SqlConnection connection = GetSqlConnection())
            {
                // Streams the result unbuffered; First throws if the procedure returns no row.
                count = connection.Query<int>(procedureName, p, buffered: false, commandType: CommandType.StoredProcedure).ToList().First();
            }
            return count;
        }

        /// <summary>
        /// Folds joined rows, one configuration plus at most one interval per row, into distinct
        /// configurations. Grouping only compares each row with the previous one, so rows must
        /// arrive ordered by config id. For example, rows (1,A), (1,B), (2,null) give config 1 with
        /// [A,B] and config 2 with an empty collection, while (1,A), (2,B), (1,C) would give config
        /// 1 twice.
        /// </summary>
        private IEnumerable<TimeIntervalConfig> Query(DynamicParameters p, string procedureName)
        {
            TimeIntervalConfig lastTimeIntervalConfig = null;
            List<TimeIntervalConfig> timeIntervalConfigs = new List<TimeIntervalConfig>();

            using (SqlConnection connection = GetSqlConnection())
            {
                // splitOn tells Dapper where the TimeInterval columns start in each row.
                connection.Query<TimeIntervalConfig, TimeInterval, TimeIntervalConfig>(procedureName,
                  (tic, ti) =>
                  {
                      // A changed id starts a new configuration; later rows with the same id add
                      // to this one.
                      if (lastTimeIntervalConfig == null || lastTimeIntervalConfig.TimeIntervalConfigId != tic.TimeIntervalConfigId)
                      {
                          tic.TimeIntervals = new Collection<TimeInterval>();
                          timeIntervalConfigs.Add(tic);
                          lastTimeIntervalConfig = tic;
                      }
                      // Dapper gives a null ti when the row's interval columns are all null, so a
                      // config without intervals keeps an empty collection.
                      if (ti != null)
                      {
                          // Skips an interval id already in the collection, so repeated join rows
                          // don't duplicate it.
                          if (!lastTimeIntervalConfig.TimeIntervals.Any(timeInterval => timeInterval.TimeIntervalId == ti.TimeIntervalId))
                          {
                              lastTimeIntervalConfig.TimeIntervals.Add(ti);
                          }

                      }

                      // The mapped sequence Dapper builds is discarded; results come from the
                      // timeIntervalConfigs list.
                      return tic;
                  }
                ,
                p, commandType: CommandType.StoredProcedure, buffered: true, splitOn: "TimeIntervalId,TimeIntervalConfigId,");
            }
            return timeIntervalConfigs;

        }
        private void Execute(DynamicParameters p, string procedureName)
        {
            using (SqlConnection connection = GetSqlConnection())
            {
                // Runs the procedure without reading any result set.
                connection.Execute(procedureName, p, null, null, CommandType.StoredProcedure);
            }
        }
    }
}
