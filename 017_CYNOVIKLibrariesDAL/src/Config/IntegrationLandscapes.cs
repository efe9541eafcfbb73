/*
 * Reads and writes integration landscape records through stored procedures whose rows carry both
 * landscape and integration columns. A private Query helper uses Dapper multi-mapping to split
 * every row at IntegrationId into an IntegrationLandscape and its Integration, then folds
 * consecutive rows with the same landscape id into one entry. Insert and Update share one
 * parameter builder, and Update adds the id and the status flags on top.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class IntegrationLandscapes : DataAccess
    {
        public IntegrationLandscapes(string connectionString, string currentUser)
            : base(connectionString, currentUser) { }

        public IntegrationLandscape SelectById(int integrationLandscapeId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@integrationLandscapeId", integrationLandscapeId);
            return Query(p, "cnfg_IntegrationLandscapes_SelectById").SingleOrDefault();
        }

        public List<IntegrationLandscape> SelectByIntegrationId(int integrationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@integrationId", integrationId);
            // Returns the helper's list directly, which is an empty list rather than null when
            // nothing matches.
            return Query(p, "cnfg_IntegrationLandscapes_SelectByIntegrationId");
        }

        public IntegrationLandscape SelectByIntegrationIdAndDisplayMode(int integrationLandscapeId, IntegrationLandscapeDisplayMode displayMode)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@integrationId", integrationLandscapeId);
            // The display mode enum is sent as its underlying int value, as it is in the insert
            // and update parameters.
            p.Add("@displayMode", (int)displayMode);
            return Query(p, "cnfg_IntegrationLandscapes_SelectByIntegrationIdAndDisplayMode").SingleOrDefault();
        }

        public IntegrationLandscape Insert(IntegrationLandscape integrationLandscape, Guid correlationId)
        {
            var p = CreateDefaultInsertUpdateParameters(integrationLandscape, correlationId);
            // Single throws unless the procedure yields exactly one landscape after folding.
            return Query(p, "cnfg_IntegrationLandscapes_Insert").Single();
        }

        public IntegrationLandscape Update(IntegrationLandscape integrationLandscape, Guid correlationId)
        {
            var p = CreateDefaultInsertUpdateParameters(integrationLandscape, correlationId);
            p.Add("@integrationLandscapeId", integrationLandscape.IntegrationLandscapeId);
            p.Add("@isActive", integrationLandscape.IsActive);
            p.Add("@isDeleted", integrationLandscape.IsDeleted);
            return Query(p, "cnfg_IntegrationLandscapes_Update").Single();
        }

        private DynamicParameters CreateDefaultInsertUpdateParameters(IntegrationLandscape integrationLandscape, Guid correlationId)
        {
            var p = new DynamicParameters();
            // Integration must be set and its IntegrationId must have a value; otherwise this
            // throws NullReferenceException or InvalidOperationException before the database is
            // called.
            p.Add("@integrationId", integrationLandscape.Integration.IntegrationId.Value);
            p.Add("@displayMode", (int)integrationLandscape.DisplayMode);
            p.Add("@positions", integrationLandscape.Positions);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);
            return p;
        }

        private List<IntegrationLandscape> Query(DynamicParameters p, string procedureName)
        {
            IntegrationLandscape current = null;
            var integrationLandscapes = new List<IntegrationLandscape>();
            using (SqlConnection conn = GetSqlConnection())
                conn.Query<IntegrationLandscape, Integration, IntegrationLandscape>(procedureName,
                    (il, i) =>
                    {
                        // Only the previous row is compared, so the rows of one landscape must
                        // arrive adjacent: ids 5, 5, 7 give two entries, while 5, 7, 5 give three.
                        // Only the first row's Integration is attached to each entry.
                        if (current == null || current.IntegrationLandscapeId != il.IntegrationLandscapeId)
                        {
                            il.Integration = i;
                            integrationLandscapes.Add(il);
                            current = il;
                        }

                        return current;
                    }, p, null, true, "IntegrationId", commandType: CommandType.StoredProcedure);
            return integrationLandscapes;
        }
    }
}
