/*
 * Loads one resource dynamic value by id together with its resources, categories and applications,
 * which the stored procedure returns as flattened joined rows. The private Query helper splits
 * every row into four objects and rebuilds the hierarchy. It starts a new parent whenever the id
 * changes from the previous row and adds each non-null child to the matching list at most once.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.ControlDynamicValues;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class ResourceDynamicValues : DataAccess
    {
        public ResourceDynamicValues(string connectionString, string currentUser)
            : base(connectionString, currentUser) { }

        public ResourceDynamicValue SelectById(int resourceDynamicValueId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@resourceDynamicValueId", resourceDynamicValueId);
            // FirstOrDefault returns the first rebuilt parent, or null when the procedure returns
            // no rows.
            return Query(p, "cnfg_ResourceDynamicValues_SelectById").FirstOrDefault();
        }
        private List<ResourceDynamicValue> Query(DynamicParameters p, string procedureName)
        {
            ResourceDynamicValue current = null;
            var resourceDynamicValues = new List<ResourceDynamicValue>();
            ControlDynamicValueResource currentResource = null;
            ControlDynamicValueCategory currentCategory = null;
            ControlDynamicValueApplication currentApplication = null;
            using (SqlConnection conn = GetSqlConnection())
                conn.Query<ResourceDynamicValue, ControlDynamicValueResource, ControlDynamicValueCategory, ControlDynamicValueApplication, ResourceDynamicValue>(procedureName,
                    (rdv, r, c, a) =>
                    {
                        // A new parent gets fresh empty child lists, which replace anything mapped
                        // into them, so its children come only from the split parts of the rows.
                        if (current == null || current.ResourceDynamicValueId != rdv.ResourceDynamicValueId)
                        {
                            rdv.Resources = new List<ControlDynamicValueResource>();
                            rdv.Categories = new List<ControlDynamicValueCategory>();
                            rdv.Applications = new List<ControlDynamicValueApplication>();

                            resourceDynamicValues.Add(rdv);
                            current = rdv;
                            currentResource = null;
                            currentCategory = null;
                            currentApplication = null;
                        }

                        // A child already in the parent's list is skipped, wherever it reappears
                        // among the flattened rows.
                        if (r != null && !current.Resources.Any(x => x.ResourceId == r.ResourceId))
                        {
                            currentResource = r;
                            current.Resources.Add(currentResource);
                        }

                        if (c != null && !current.Categories.Any(x => x.CategoryId == c.CategoryId))
                        {
                            currentCategory = c;
                            current.Categories.Add(currentCategory);
                        }

                        if (a != null && !current.Applications.Any(x => x.ApplicationId == a.ApplicationId))
                        {
                            currentApplication = a;
                            current.Applications.Add(currentApplication);
                        }

                        // For rows (1, R10, C3, A2) and (1, R11, C3, A2), the result is one value
                        // with resources 10 and 11, category 3 and application 2. The list built
                        // here, not Dapper's own per-row output, is what the method returns.
                        return current;

                    }, p, null, true, "ResourceId,CategoryId,ApplicationId", commandType: CommandType.StoredProcedure);
            return resourceDynamicValues;
        }
    }
}
