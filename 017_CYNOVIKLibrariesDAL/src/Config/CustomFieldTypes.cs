/*
 * Maps CustomFieldType records to and from SQL Server stored procedures through Dapper, building a
 * DynamicParameters set for each call. Reads and the update go through the private Query helper,
 * which opens its own connection per call. Insert, Update and Delete wrap their call in a
 * TransactionScope that is completed only after the procedure returns, and the write calls also
 * pass currentUser as @domainUser.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

using Dapper;
using System.Data.SqlClient;

using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class CustomFieldTypes : DataAccess
    {
        public CustomFieldTypes(string connectionString, string currentUser) : base(connectionString, currentUser) { }

        public IEnumerable<CustomFieldType> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            return Query(p, "cnfg_CustomFieldTypes_SelectAll");
        }

        /// <summary>
        /// Returns the row the insert procedure yields rather than the argument, so the caller gets
        /// any values the procedure sets; if the procedure returns no row, FirstOrDefault makes the
        /// result null.
        /// </summary>
        public virtual CustomFieldType Insert(CustomFieldType customField)
        {
            using (SqlConnection cn = GetSqlConnection())
            {
                var p = new DynamicParameters();
                p.Add("@pluginGUID", customField.PluginGUID);
                p.Add("@name", customField.Name);
                p.Add("@description", customField.Description);
                p.Add("@webSite", customField.WebSite);
                p.Add("@settings", customField.Settings);
                p.Add("@settingsSchema", customField.SettingsSchema);
                p.Add("@version", customField.Version);
                p.Add("@domainUser", currentUser);
                // An exception from the procedure skips Complete, so disposing the scope rolls the
                // work back.
                using (TransactionScope scope = new TransactionScope())
                {
                    customField = cn.Query<CustomFieldType>("cnfg_CustomFieldTypes_Insert", p, commandType: CommandType.StoredProcedure).FirstOrDefault();
                    scope.Complete();
                }
            };
            return customField;
        }

        public int CountAll(bool includeDeleted, string filter = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }
            return Count(p, "cnfg_CustomFieldTypes_CountAll");
        }

        /// <summary>
        /// Only CustomFieldTypeId and the current user reach the procedure; the other fields of the
        /// argument are ignored.
        /// </summary>
        public void Delete(CustomFieldType customField)
        {
            var p = new DynamicParameters();
            p.Add("@customFieldTypeId", customField.CustomFieldTypeId);
            p.Add("@domainUser", currentUser);
            using (TransactionScope scope = new TransactionScope())
            {
                Execute(p, "cnfg_CustomFieldTypes_Delete");
                scope.Complete();
            }
        }

        /// <summary>
        /// Sends every editable field plus IsDeleted, and returns the procedure's resulting row, or
        /// null when it returns none.
        /// </summary>
        public CustomFieldType Update(CustomFieldType customField)
        {
            var p = new DynamicParameters();
            p.Add("@customFieldTypeId", customField.CustomFieldTypeId);
            p.Add("@pluginGUID", customField.PluginGUID);
            p.Add("@name", customField.Name);
            p.Add("@description", customField.Description);
            p.Add("@webSite", customField.WebSite);
            p.Add("@settings", customField.Settings);
            p.Add("@settingsSchema", customField.SettingsSchema);
            p.Add("@version", customField.Version);
            p.Add("@domainUser", currentUser);
            p.Add("@isDeleted", customField.IsDeleted);
            using (TransactionScope scope = new TransactionScope())
            {
                customField = Query(p, "cnfg_CustomFieldTypes_Update").FirstOrDefault();
                scope.Complete();
            }
            return customField;
        }

        /// <summary>
        /// The true flag makes any call to this method a compile error, not just a warning.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public CustomFieldType SelectByKey(int customFieldTypeId)
        {
            return SelectById(customFieldTypeId);
        }

        /// <summary>
        /// Calls the procedure named SelectByKey; yields null when no row matches.
        /// </summary>
        public CustomFieldType SelectById(int customFieldTypeId)
        {
            var p = new DynamicParameters();
            p.Add("@customFieldTypeId", customFieldTypeId);
            return Query(p, "cnfg_CustomFieldTypes_SelectByKey").FirstOrDefault();
        }

        public CustomFieldType SelectByName(string name)
        {
            var p = new DynamicParameters();
            p.Add("@name", name);
            return Query(p, "cnfg_CustomFieldTypes_SelectByName").FirstOrDefault();
        }

        public CustomFieldType SelectByPluginGUID(Guid pluginGUID)
        {
            var p = new DynamicParameters();
            p.Add("@pluginGUID", pluginGUID);
            return Query(p, "cnfg_CustomFieldTypes_SelectByPluginGUID").FirstOrDefault();
        }

        /// <summary>
        /// Dapper's Query buffers results by default, so the rows are read into memory before the
        /// connection is disposed and the caller can enumerate them afterwards.
        /// </summary>
        private IEnumerable<CustomFieldType> Query(DynamicParameters p, string procedureName)
        {
            using (SqlConnection cn = GetSqlConnection())
            {
                return cn.Query<CustomFieldType>(procedureName, p, commandType: CommandType.StoredProcedure);
            };
        }
    }
}
