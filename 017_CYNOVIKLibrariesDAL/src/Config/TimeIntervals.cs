/*
 * Reads and writes time interval records through stored procedures, mapping each row directly to a
 * TimeInterval by column name. All reads, plus Insert and Update, whose procedures return the
 * saved row, go through the private Query. Delete uses the base class's Execute and CountAll its
 * Count. currentUser from the DataAccess base is passed as @domainUser on every write, and no
 * child collections or transactions are involved.
 */
namespace CYNOVIK.Libraries.DAL.Config
{
    using Base;

    using Dapper;

    using CYNOVIK.Libraries.Model.Config;

    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    public class TimeIntervals : DataAccess
    {
        #region Constructors
        public TimeIntervals(string connectionString, string currentUser) : base(connectionString, currentUser) { }
        #endregion

        #region Select Methods
        public TimeInterval SelectById(int timeIntervalId)
        {
            var p = new DynamicParameters();
            p.Add("@timeIntervalId", timeIntervalId);

            return Query(p, "cnfg_TimeIntervals_SelectByKey").FirstOrDefault();
        }


        /// <summary>
        /// Looks up an interval by its quantity and unit pair; only the first match is returned, or
        /// null if none.
        /// </summary>
        public TimeInterval SelectByQuantityUnit(int quantity, int unit)
        {
            var p = new DynamicParameters();
            p.Add("@quantity", quantity);
            p.Add("@unit", unit);

            return Query(p, "cnfg_TimeIntervals_SelectByQuantityUnit").FirstOrDefault();
        }


        public IEnumerable<TimeInterval> SelectAll(bool? includeDeleted)
        {
            var p = new DynamicParameters();
            // includeDeleted may be null and is then sent as a null parameter value.
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_TimeIntervals_SelectAll");
        }


        public IList<TimeInterval> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            // An empty filter is omitted but a whitespace-only one is sent, while orderBy is
            // dropped when it is empty or whitespace. Omitted parameters leave the procedure's
            // defaults in force.
            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }

            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_TimeIntervals_SelectAll").ToList();
        }

        public int CountAll(bool includeDeleted, string filter = "")
        {
            var p = new DynamicParameters();
            // Uses the same filter rule as the paged SelectAll, so the count matches that listing.
            p.Add("@includeDeleted", includeDeleted);

            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }

            return Count(p, "cnfg_TimeIntervals_CountAll");
        }


        public IEnumerable<TimeInterval> SelectByTimeIntervalConfig(TimeIntervalConfig timeIntervalConfig, bool includeDeleted)
        {
            var p = new DynamicParameters();
            // Only the configuration's id is read, so a partly filled object is enough, but the
            // argument itself must not be null.
            p.Add("@timeIntervalConfigId", timeIntervalConfig.TimeIntervalConfigId);
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_TimeIntervals_SelectByTimeIntervalConfig");
        }


        #endregion

        #region Insert Methods
        public TimeInterval Insert(TimeInterval timeInterval)
        {
            var p = new DynamicParameters();
            p.Add("@quantity", timeInterval.Quantity);
            p.Add("@unit", timeInterval.Unit);
            p.Add("@description", timeInterval.Description);
            p.Add("@domainUser", currentUser);

            // The procedure's returned row supplies the stored values, including the new
            // TimeIntervalId; the argument is left unchanged.
            return Query(p, "cnfg_TimeIntervals_Insert").FirstOrDefault();
        }


        public TimeInterval Update(TimeInterval timeInterval)
        {
            var p = new DynamicParameters();
            p.Add("@timeIntervalId", timeInterval.TimeIntervalId);
            p.Add("@quantity", timeInterval.Quantity);
            p.Add("@unit", timeInterval.Unit);
            p.Add("@description", timeInterval.Description);
            p.Add("@isDeleted", timeInterval.IsDeleted);
            p.Add("@domainUser", currentUser);

            // Returns the row as read back from the procedure, or null if it returns none.
            return Query(p, "cnfg_TimeIntervals_Update").FirstOrDefault();
        }


        public void Delete(TimeInterval timeInterval)
        {
            var p = new DynamicParameters();
            // Only the id and the current user are sent; other fields are ignored.
            p.Add("@timeIntervalId", timeInterval.TimeIntervalId);
            p.Add("@domainUser", currentUser);

            Execute(p, "cnfg_TimeIntervals_Delete");
        }
        #endregion

        #region Private Methods
        private IEnumerable<TimeInterval> Query(DynamicParameters p, string procedureName)
        {
            // Dapper's default buffered read loads every row into a list before Query returns, so
            // the result stays usable after the using block disposes the connection.
            using (var sqlConnection = GetSqlConnection())
            {
                return sqlConnection.Query<TimeInterval>(procedureName,
                    param: p,
                    commandType: CommandType.StoredProcedure);
            }
        }
        #endregion

        #region Deprecated
        /// <summary>
        /// Marked obsolete with error set to true, so any call fails to compile; it only forwards
        /// to SelectById.
        /// </summary>
        [global::System.Obsolete("Use SelectById", true)]
        public TimeInterval SelectByKey(int timeIntervalId)
        {
            return SelectById(timeIntervalId);
        }
        #endregion

    }
}
