/*
 * Reads endpoint types through Dapper by calling stored procedures, with one connection per call.
 * Every select method goes through the private Query helper, which gets a connection from the base
 * class and maps the rows to EndPointType. Counts go through the inherited Count. The paged and
 * with-endpoints variants share one stored procedure and differ only in the parameters they send.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class EndPointTypes : DataAccess
    {
        public EndPointTypes(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
        }

        public IEnumerable<EndPointType> SelectAll()
        {
            // Passes no parameters, so the procedure runs with its own defaults and no paging is
            // requested from here.
            return Query(null, "cnfg_EndPointTypes_SelectAll");
        }

        public EndPointType SelectById(int endPointTypeId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@endPointTypeId", endPointTypeId);

            // Yields the type's default, null for a class, when the procedure returns no row.
            return Query(p, "cnfg_EndPointTypes_SelectById").FirstOrDefault();
        }

        public IEnumerable<EndPointType> SelectAll(int numberOfItems, int page, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            // A null, empty or whitespace filter is left out entirely rather than sent as blank.
            if (!string.IsNullOrWhiteSpace(filter))
                p.Add("@filter", filter);

            return Query(p, "cnfg_EndPointTypes_SelectAll");
        }

        public IEnumerable<EndPointType> SelectAllWithEndPoints(bool includeDeleted, int numberOfItems, int page, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            // This flag is the only thing that distinguishes this call from the paged SelectAll,
            // since both use the same procedure.
            p.Add("@includeDeletedEndPoints", includeDeleted);

            if (!string.IsNullOrWhiteSpace(filter))
                p.Add("@filter", filter);

            return Query(p, "cnfg_EndPointTypes_SelectAll");
        }

        public int CountAll(string filter = "")
        {
            DynamicParameters p = new DynamicParameters();

            if (!string.IsNullOrWhiteSpace(filter))
                p.Add("@filter", filter);

            return Count(p, "cnfg_EndPointTypes_CountAll");
        }

        public int CountAllWithEndPoints(bool includeDeleted, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();

            if (!string.IsNullOrWhiteSpace(filter))
                p.Add("@filter", filter);
            // Calls the same count procedure as CountAll, adding only the deleted-endpoints flag.
            p.Add("@includeDeletedEndPoints", includeDeleted);

            return Count(p, "cnfg_EndPointTypes_CountAll");
        }

        private IEnumerable<EndPointType> Query(DynamicParameters p, string procedureName)
        {
            using (var conn = GetSqlConnection())
            {
                // Dapper buffers results by default, so all rows are read before the using block
                // disposes the connection.
                return conn.Query<EndPointType>(procedureName, p, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
