/*
 * Reads and writes custom value rows through stored procedures, for values owned either by a
 * custom field or by a custom meta data item. The public methods count and select values, with
 * optional paging and filtering. SelectFile reads the binary File column with a raw data reader.
 * The internal WithoutTransaction_ methods bring the database in line with a parent's CustomValues
 * list: the delete methods remove stored rows that are missing from the list, or dynamic values
 * that are empty, and the insert-or-update methods write each value and store the returned id back
 * on it. Running the dynamic delete before the dynamic insert keeps empty values from being
 * written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using VALRITO.Libraries.Common.Sql;
using System.Data;
using System.Data.SqlClient;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class CustomValues : DataAccess
    {
        public CustomValues(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        { }

        #region Custom Fields

        /// <summary>
        /// Goes through the private Query mapper, so ValueType is filled; returns null when the
        /// procedure yields no row.
        /// </summary>
        public CustomValue Select(int customValueId)
        {
            var p = new DynamicParameters();
            p.Add("@customValueId", customValueId);
            return this.Query(p, "cnfg_CustomValues_SelectByKey").FirstOrDefault();
        }

        /// <summary>
        /// Sends only the field id; the overload below calls the same procedure and also sends the
        /// deleted flag and the filter.
        /// </summary>
        public int CountByCustomFieldId(int customFieldId)
        {
            var p = new DynamicParameters();
            p.Add("@customFieldId", customFieldId);
            return this.Count(p, "cnfg_CustomValues_CountByCustomFieldId");
        }

        public int CountByCustomFieldId(int customFieldId, bool includeDeleted, string filter)
        {
            var p = new DynamicParameters();
            p.Add("@customFieldId", customFieldId);
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@filter", filter);
            return this.Count(p, "cnfg_CustomValues_CountByCustomFieldId");
        }

        public List<CustomValue> SelectByCustomFieldId(int customFieldId)
        {
            var p = new DynamicParameters();
            p.Add("@customFieldId", customFieldId);
            return this.Query(p, "cnfg_CustomValues_SelectByCustomFieldId");
        }

        /// <summary>
        /// Paging is left to the procedure: numberOfItems and page are passed through unchanged,
        /// together with the basicModel flag.
        /// </summary>
        public List<CustomValue> SelectByCustomFieldId(int customFieldId, int numberOfItems, int page, bool includeDeleted, string filter, bool basicModel)
        {
            var p = new DynamicParameters();
            p.Add("@customFieldId", customFieldId);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@filter", filter);
            p.Add("@basicModel", basicModel);
            return this.Query(p, "cnfg_CustomValues_SelectByCustomFieldId");
        }
        #endregion
        #region Custom Meta Data

        public int CountByCustomMetaDataId(int customMetaDataId)
        {
            var p = new DynamicParameters();
            p.Add("@customMetaDataId", customMetaDataId);
            return this.Count(p, "cnfg_CustomValues_CountByCustomMetaDataId");
        }

        public int CountByCustomMetaDataId(int customMetaDataId, bool includeDeleted, string filter)
        {
            var p = new DynamicParameters();
            p.Add("@customMetaDataId", customMetaDataId);
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@filter", filter);
            return this.Count(p, "cnfg_CustomValues_CountByCustomMetaDataId");
        }

        /// <summary>
        /// Maps rows straight to CustomValue without the type split used by Query, so ValueType is
        /// not filled by this method.
        /// </summary>
        public List<CustomValue> SelectByCustomMetaDataId(int customMetaDataId)
        {
            var p = new DynamicParameters();
            p.Add("@customMetaDataId", customMetaDataId);
            using (var connection = this.GetSqlConnection())
            {
                return connection.Query<CustomValue>(
                    "cnfg_CustomValues_SelectByCustomMetaDataId"
                    , p
                    , commandType: CommandType.StoredProcedure
                    , buffered: true).ToList();
            }
        }

        /// <summary>
        /// Paged and filtered form of the method above; it uses the same direct mapping, so
        /// ValueType is again not filled.
        /// </summary>
        public List<CustomValue> SelectByCustomMetaDataId(int customMetaDataId, int numberOfItems, int page, bool includeDeleted, string filter, bool basicModel)
        {
            var p = new DynamicParameters();
            p.Add("@customMetaDataId", customMetaDataId);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@filter", filter);
            p.Add("@basicModel", basicModel);
            using (var connection = this.GetSqlConnection())
            {
                return connection.Query<CustomValue>(
                    "cnfg_CustomValues_SelectByCustomMetaDataId"
                    , p
                    , commandType: CommandType.StoredProcedure
                    , buffered: true).ToList();
            }
        }

        /// <summary>
        /// Returns the File bytes of the first row, or null when that column is DBNull or no row
        /// comes back; any failure is rethrown wrapped in a message that carries the id.
        /// </summary>
        public byte[] SelectFile(int customValueId)
        {
            try
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter
                    {
                        ParameterName = "@customValueId",
                        SqlDbType = SqlDbType.Int,
                        Value = customValueId
                    }
                };

                using (var sqlConnection = this.GetSqlConnection())
                {
                    using (var sqlCommand = this.GetSqlCommand(sqlConnection, "cnfg_CustomValues_SelectFileByKey", parameters))
                    {
                        var sqlDataReader = sqlCommand.ExecuteReader();

                        // The loop body always returns, so only the first row is ever read.
                        while (sqlDataReader.Read())
                        {
                            if (sqlDataReader.IsDBNull("File"))
                            {
                                return null;
                            }
                            return (byte[])sqlDataReader["File"];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to get the file using Custom Value with id '{0}'.", customValueId), ex);
            }
            // Reached only when the procedure returned no rows.
            return null;
        }

        /// <summary>
        /// Same direct mapping as SelectByCustomMetaDataId, without ValueType, but calls the
        /// default-table-value procedure.
        /// </summary>
        public List<CustomValue> SelectDefaultTableValueByCustomMetaDataId(int customMetaDataId)
        {
            var p = new DynamicParameters();
            p.Add("@customMetaDataId", customMetaDataId);
            using (var connection = this.GetSqlConnection())
            {
                return connection.Query<CustomValue>(
                    "cnfg_CustomValues_SelectDefaultTableValueByCustomMetaDataId"
                    , p
                    , commandType: CommandType.StoredProcedure
                    , buffered: true).ToList();
            }
        }
        #endregion

        /// <summary>
        /// Only acts on data types other than File, Static and Table, so SystemTable is treated as
        /// dynamic here. Values that are empty or whitespace and have a positive id are
        /// hard-deleted; empty values without a stored id are simply dropped; all others are kept.
        /// Example: values "a" (id 5), "" (id 7) and " " (no id) give a hard delete of id 7, and
        /// the list becomes just "a".
        /// </summary>
        internal CustomMetaData WithoutTransaction_DeleteCustomValuesForCustomMetaDataDynamic(CustomMetaData customMetaData, Guid correlationId)
        {
            if (customMetaData.CustomValues == null)
            {
                return customMetaData; // For some reason no custom values
            }
            if (customMetaData.DataType == CustomMetaDataType.File || customMetaData.DataType == CustomMetaDataType.Static || customMetaData.DataType == CustomMetaDataType.Table)
            {
                return customMetaData;// Nothing to do as we are only looking after dynamic values
            }

            var customValues = new List<CustomValue>();
            // For each in all values
            foreach (var cv in customMetaData.CustomValues)
            {
                // Check if the value is empty
                if (string.IsNullOrWhiteSpace(cv.Value))
                {
                    if (cv.CustomValueId.HasValue)
                    {
                        if (cv.CustomValueId.Value > 0)
                        {
                            // Empty, delete it
                            DeleteHardCustomValue(cv, correlationId);
                        }
                    }
                }
                else
                {
                    // Not empty add it to the list
                    customValues.Add(cv);
                }
            }

            // replace all values in the metaData with the list of custom values (those that we don't delete)
            customMetaData.CustomValues = customValues;

            // Return the custom meta Data which now has all empty custom values deleted and only contains the required values
            return customMetaData;
        }

        internal CustomField WithoutTransaction_InsertOrUpdateCustomValuesForCustomField(CustomField customField, Guid correlationId)
        {
            if (customField.CustomValues == null)
            {
                return customField;
            }
            foreach (var customValue in customField.CustomValues)
            {
                customValue.CustomValueId = this.InsertOrUpdateCustomValue("@customFieldId", customField.CustomFieldId.Value, customValue, correlationId);
            }
            return customField;
        }

        /// <summary>
        /// Deletes, through cnfg_CustomValues_Delete rather than the hard-delete procedure, each
        /// stored value that CustomValue_Id_Comparer finds no match for in
        /// customField.CustomValues. Each deletion is its own Execute call.
        /// </summary>
        internal void WithoutTransaction_DeleteCustomValuesForCustomField(CustomField customField, Guid correlationId)
        {
            var existingCustomValues = this.SelectByCustomFieldId(customField.CustomFieldId.Value);
            var customValuesToDelete = existingCustomValues.Except(customField.CustomValues, new CustomValue_Id_Comparer()).ToList();
            foreach (var customValue in customValuesToDelete)
            {
                var p = new DynamicParameters();
                p.Add("@customValueId", customValue.CustomValueId.Value);
                p.Add("@domainUser", this.currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_CustomValues_Delete");
            }
        }

        /// <summary>
        /// Uses the same type gate as the dynamic delete, so File, Static and Table values are left
        /// to the static methods.
        /// </summary>
        internal CustomMetaData WithoutTransaction_InsertOrUpdateCustomValuesForCustomMetaDataDynamic(CustomMetaData customMetaData, Guid correlationId)
        {
            if (customMetaData.CustomValues == null)
            {
                return customMetaData;
            }
            if (customMetaData.DataType == CustomMetaDataType.File || customMetaData.DataType == CustomMetaDataType.Static || customMetaData.DataType == CustomMetaDataType.Table)
            {
                return customMetaData;// Nothing to do as we are only looking after dynamic values
            }

            foreach (var customValue in customMetaData.CustomValues)
            {
                customValue.CustomValueId = this.InsertOrUpdateCustomValue("@customMetaDataId", customMetaData.CustomMetaDataId.Value, customValue, correlationId);
            }
            return customMetaData;
        }

        /// <summary>
        /// For File, Static and Table, every stored value that is missing from the list is removed
        /// with cnfg_CustomValues_Delete. For SystemTable, only stored rows described as the
        /// default table layout are compared, and those are hard-deleted. Any other type is left
        /// alone.
        /// </summary>
        internal CustomMetaData WithoutTransaction_DeleteCustomValuesForCustomMetaDataStatic(CustomMetaData customMetaData, Guid correlationId)
        {
            if (customMetaData.CustomValues == null)
            {
                return customMetaData;
            }
            if (customMetaData.DataType == CustomMetaDataType.File || customMetaData.DataType == CustomMetaDataType.Static || customMetaData.DataType == CustomMetaDataType.Table)
            {
                var existingCustomValues = this.SelectByCustomMetaDataId(customMetaData.CustomMetaDataId.Value);
                var customValuesToDelete = existingCustomValues.Except(customMetaData.CustomValues, new CustomValue_Id_Comparer()).ToList();
                foreach (var customValue in customValuesToDelete)
                {
                    var p = new DynamicParameters();
                    p.Add("@customValueId", customValue.CustomValueId.Value);
                    p.Add("@domainUser", this.currentUser);
                    p.Add("@correlationId", correlationId);
                    Execute(p, "cnfg_CustomValues_Delete");
                }
            }
            else if (customMetaData.DataType == CustomMetaDataType.SystemTable)
            {
                // The ignoreCase argument is true, so a result of 0 means the description matches
                // whatever its letter case.
                var existingCustomValues = this.SelectByCustomMetaDataId(customMetaData.CustomMetaDataId.Value).Where(cv => string.Compare(cv.Description, "Default table layout", true) == 0);
                var customValuesToDelete = existingCustomValues.Except(customMetaData.CustomValues, new CustomValue_Id_Comparer()).ToList();
                foreach (var customValue in customValuesToDelete)
                {
                    DeleteHardCustomValue(customValue, correlationId);
                }
            }

            return customMetaData;
        }

        /// <summary>
        /// Writes values only for File, Static, Table and SystemTable. A SystemTable must arrive
        /// with exactly one value, its default layout, or an exception naming the table and the
        /// count stops the write before anything is saved.
        /// </summary>
        internal void WithoutTransaction_InsertOrUpdateCustomValuesForCustomMetaDataStatic(CustomMetaData customMetaData, Guid correlationId)
        {
            if (customMetaData.CustomValues == null)
            {
                return;
            }
            if (customMetaData.DataType == CustomMetaDataType.File || customMetaData.DataType == CustomMetaDataType.Static || customMetaData.DataType == CustomMetaDataType.Table)
            {
                foreach (var customValue in customMetaData.CustomValues)
                {
                    customValue.CustomValueId = this.InsertOrUpdateCustomValue("@customMetaDataId", customMetaData.CustomMetaDataId.Value, customValue, correlationId);
                }
            }
            else if (customMetaData.DataType == CustomMetaDataType.SystemTable) //Basically just check in there still is a default System table if it is being imported
            {
                if (customMetaData.CustomValues.Count != 1)
                {
                    throw new Exception(String.Format("Custom Meta Data Table '{0}' MUST contain exactly 1 default value, found '{1}'. You must either choose NOT to Import this Table or fix it in the originating instance.", customMetaData.Name, customMetaData.CustomValues.Count));
                }
                foreach (var customValue in customMetaData.CustomValues)
                {
                    customValue.CustomValueId = this.InsertOrUpdateCustomValue("@customMetaDataId", customMetaData.CustomMetaDataId.Value, customValue, correlationId);
                }
            }
        }

        /// <summary>
        /// Sends value, description and website, plus file data only when FileChanged is set and
        /// File is not null, so an unchanged or null file sends neither parameter. A positive id
        /// leads to an update, and a null or non-positive id to an insert under the owner key named
        /// by idName. The return value is the id on the row the procedure hands back.
        /// </summary>
        private int InsertOrUpdateCustomValue(string idName, int idValue, CustomValue customValue, Guid correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@value", customValue.Value);
            p.Add("@description", customValue.Description);
            p.Add("@webSite", customValue.WebSite);
            if (customValue.FileChanged && customValue.File != null)
            {
                p.Add("@fileChanged", customValue.FileChanged);
                p.Add("@file", customValue.File, DbType.Binary);
            }
            p.Add("@domainUser", this.currentUser);
            p.Add("@correlationId", correlationId);
            if (customValue.CustomValueId.HasValue && customValue.CustomValueId.Value > 0)
            {
                p.Add("@customValueId", customValue.CustomValueId.Value);
                p.Add("@isActive", customValue.IsActive);
                p.Add("@isDeleted", customValue.IsDeleted);
                try
                {
                    // Single throws unless exactly one row comes back, so a missing row takes the
                    // catch path just as an exception from the database does.
                    customValue = this.Query(p, "cnfg_CustomValues_Update").Single();
                }
                catch (Exception)
                {
                    // Update failed on this customValueId, so add a new one instead
                    p = new DynamicParameters();
                    p.Add("@value", customValue.Value);
                    p.Add("@description", customValue.Description);
                    p.Add("@webSite", customValue.WebSite);
                    if (customValue.FileChanged && customValue.File != null)
                    {
                        p.Add("@fileChanged", customValue.FileChanged);
                        p.Add("@file", customValue.File, DbType.Binary);
                    }
                    p.Add("@domainUser", this.currentUser);
                    p.Add("@correlationId", correlationId);
                    // idName is "@customFieldId" or "@customMetaDataId", depending on the calling
                    // method.
                    p.Add(idName, idValue);
                    customValue = this.Query(p, "cnfg_CustomValues_Insert").Single();
                }

            }
            else
            {
                p.Add(idName, idValue);
                customValue = this.Query(p, "cnfg_CustomValues_Insert").Single();
            }
            // Throws if the returned row has no CustomValueId.
            return customValue.CustomValueId.Value;
        }

        /// <summary>
        /// Calls cnfg_CustomValues_DeleteHard, unlike the cnfg_CustomValues_Delete calls in the
        /// field and static delete paths.
        /// </summary>
        private void DeleteHardCustomValue(CustomValue customValue, Guid correlationId)
        {
            var p = new DynamicParameters();
            p.Add("@customValueId", customValue.CustomValueId.Value);
            p.Add("@domainUser", this.currentUser);
            p.Add("@correlationId", correlationId);
            Execute(p, "cnfg_CustomValues_DeleteHard");
        }

        /// <summary>
        /// Each row is split at the CustomFieldTypeId column: earlier columns fill a CustomValue
        /// and the rest fill a CustomFieldType. A row whose CustomValueId matches the previous row
        /// is folded into that same value, so only back-to-back duplicates collapse. Example: ids
        /// 3, 3, 4 give two values, while 3, 4, 3 give three. The list built in the callback is
        /// returned, not Dapper's own result.
        /// </summary>
        private List<CustomValue> Query(DynamicParameters p, string procedureName)
        {
            CustomValue current = null;
            var customValues = new List<CustomValue>();
            using (var connection = this.GetSqlConnection())
            {
                connection.Query<CustomValue, CustomFieldType, CustomValue>(
                    procedureName
                    , (cv, ct) =>
                    {
                        // A row with a different id starts a new value.
                        if (current == null || current.CustomValueId != cv.CustomValueId)
                        {
                            customValues.Add(cv);
                            current = cv;
                        }
                        // The first non-null type seen for a value wins; later rows for the same
                        // id do not overwrite it.
                        if (ct != null && current.ValueType == null)
                        {
                            current.ValueType = ct;
                        }
                        return cv;
                    }
                    , p
                    , commandType: CommandType.StoredProcedure
                    , buffered: true
                    , splitOn: "CustomFieldTypeId");
                    
            }
            return customValues;
        }
    }
}
