/*
 * Reads and writes display-field configuration by running stored procedures through Dapper. The
 * public read methods each build a DynamicParameters set and pass it to Query or QueryLogView,
 * which turn multi-joined result rows into one DisplayField per field id with its related object
 * attached. The internal WithoutTransaction_ methods keep the link rows of a log view's group-by
 * fields, a message view's customized columns and a log view's fields in line with a new list.
 * They do this by comparing the new list with the old one by id. The delete methods remove ids
 * that are only in the old list, and the insert-or-update methods insert new ids and update
 * changed ones. Every write passes currentUser and the caller's correlation id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// GetSqlConnection, Count, Execute and currentUser are not declared here and come from the
    /// DataAccess base.
    /// </summary>
    public class DisplayFields : DataAccess
    {
        #region Constructor
        /// <summary>
        /// Both values go straight to the base; this class keeps no state of its own.
        /// </summary>
        public DisplayFields(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// The true flag makes any call to this method a compile error, so it only points callers
        /// to SelectById.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public DisplayField SelectByKey(int displayFieldId)
        {
            return SelectById(displayFieldId);
        }

        public DisplayField SelectById(int displayFieldId)
        {
            var p = new DynamicParameters();
            p.Add("@displayFieldId", displayFieldId);
            // Query merges all rows of one field id into one object, so the first element is the
            // whole field; FirstOrDefault gives null when the procedure returns no rows.
            return Query(p, "cnfg_DisplayFields_SelectByKey").FirstOrDefault();
        }

        /// <summary>
        /// Paged, filtered list; filter is left out of the call when null or empty, and orderBy
        /// when null or whitespace, rather than being sent as null.
        /// </summary>
        public List<DisplayField> SelectAll(bool includeDeleted, int numberOfItems, int page, String filter, List<DisplayFieldType> displayFieldTypes, string orderBy)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            
            // The enum values are cast to int and sent as a table-valued parameter; an empty list
            // sends an empty table, and a null list makes Select throw ArgumentNullException.
            var ai = IntArrayTableType.Create(displayFieldTypes.Select(dft => (int)dft).ToList());
            p.Add("@displayFieldTypes", ai);

            if (!String.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_DisplayFields_SelectAll").ToList();
        }

        /// <summary>
        /// Takes the same filter and type arguments as SelectAll but no paging or ordering, so it
        /// can give the total that the pages are cut from.
        /// </summary>
        public Int32 CountAll(bool includeDeleted, String filter, List<DisplayFieldType> displayFieldTypes)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            var ai = IntArrayTableType.Create(displayFieldTypes.Select(dft => (int)dft).ToList());
            p.Add("@displayFieldTypes", ai);

            return Count(p, "cnfg_DisplayFields_CountAll");
        }

        public List<DisplayField> SelectForDisplayFieldConfiguration(Int32 displayFieldConfigurationId)
        {
            var p = new DynamicParameters();
            p.Add("@displayFieldConfigurationId", displayFieldConfigurationId);
            return Query(p, "cnfg_DisplayFields_SelectByDisplayFieldConfigurationId").ToList();
        }

        public List<DisplayField> SelectForMessageView(Int32 logViewId)
        {
            var p = new DynamicParameters();
            // The argument is bound to @messageViewId even though it is named logViewId.
            p.Add("@messageViewId", logViewId);
            return Query(p, "cnfg_DisplayFields_SelectByMessageViewId").ToList();
        }

        public List<DisplayField> SelectFieldsForLogView(Int32 logViewId)
        {
            var p = new DynamicParameters();
            p.Add("@logViewId", logViewId);
            return Query(p, "cnfg_DisplayFields_SelectByLogViewId").ToList();
        }

        public List<DisplayField> SelectLogViewGroupBy(Int32 logViewId)
        {
            var p = new DynamicParameters();
            p.Add("@logViewId", logViewId);
            // Uses QueryLogView, which maps no resource detail or resource dynamic value columns.
            return QueryLogView(p, "cnfg_LogViewsGroupByDisplayFields_SelectByLogViewId").ToList();
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Removes group-by links whose ids are in the old list but not in logView.GroupByFields;
        /// LogViewId and each removed DisplayFieldId must have values, or Value throws.
        /// </summary>
        internal void WithoutTransaction_LogViewGroupBy_Delete(LogView logView, List<DisplayField> oldGroupByDisplayFields, Guid correlationId)
        {
            if (logView.GroupByFields == null)
            {
                // This replaces a null list on the passed LogView itself, so later code that reads
                // GroupByFields sees an empty list and not null.
                logView.GroupByFields = new List<DisplayField>();
            }

            var idComparer = new DisplayField_Id_Comparer();
            // Except compares by id and drops duplicates; for example, old ids {1,2,3} and new ids
            // {2,4} delete 1 and 3 once each.
            var toDelete = oldGroupByDisplayFields.Except(logView.GroupByFields, idComparer).ToList();
            foreach (var displayField in toDelete)
            {
                var p = new DynamicParameters();
                p.Add("@logViewId", logView.LogViewId.Value);
                p.Add("@displayFieldId", displayField.DisplayFieldId.Value);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_LogViewsGroupByDisplayFields_Delete");
            }
        }
        /// <summary>
        /// Inserts group-by links for new ids and updates changed ones; it does nothing when the
        /// new list is null or empty, because removal is left to the delete method.
        /// </summary>
        internal void WithoutTransaction_LogViewGroupBy_InsertOrUpdate(LogView logView, List<DisplayField> oldGroupByDisplayFields, Guid correlationId)
        {
            if (logView.GroupByFields == null || logView.GroupByFields.Count==0)
            {
                return;
            }

            if (oldGroupByDisplayFields == null)
            {
                // A null old list means every field in the new list is inserted.
                oldGroupByDisplayFields = new List<DisplayField>();
            }

            foreach (var displayField in logView.GroupByFields)
            {
                var p = new DynamicParameters();
                p.Add("@logViewId", logView.LogViewId.Value);
                p.Add("@displayFieldId", displayField.DisplayFieldId.Value);
                // Blank or whitespace-only renamings are sent as null, not as the blank string.
                if (!String.IsNullOrWhiteSpace(displayField.ArtifactRenaming))
                {
                    p.Add("@artifactRenaming", displayField.ArtifactRenaming);
                }
                else
                {
                    p.Add("@artifactRenaming", null);
                }
                p.Add("@order", displayField.Order);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);

                var cmp = new DisplayField_Id_Comparer();
                // For example, old {2 with order 1} and new {2 with order 2, 4} update 2 and
                // insert 4.
                if (!oldGroupByDisplayFields.Contains(displayField, cmp))
                {
                    Execute(p, "cnfg_LogViewsGroupByDisplayFields_Insert");
                }
                else
                {
                    // Single throws if the old list holds the same id more than once.
                    var existingDisplayField = oldGroupByDisplayFields.Single(df => cmp.Equals(df, displayField));
                    // Plain string inequality is ordinal and case-sensitive, and it treats null
                    // and empty as different, so such a pair still runs an update, which then
                    // writes null.
                    if (existingDisplayField.ArtifactRenaming != displayField.ArtifactRenaming || existingDisplayField.Order != displayField.Order)
                    {
                        Execute(p, "cnfg_LogViewsGroupByDisplayFields_Update");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes customized-column links whose ids are only in the old list; a null new list
        /// removes every old column, and the same id rule as the group-by delete applies.
        /// </summary>
        internal void WithoutTransaction_DeleteCustomizedColumnsInMessageView(Int32 messageViewId, List<DisplayField> customizedColumns, List<DisplayField> oldCustomizedColumns, Guid? correlationId)
        {
            if (customizedColumns == null)
            {
                customizedColumns = new List<DisplayField>();
            }

            var idComparer = new DisplayField_Id_Comparer();
            var toDelete = oldCustomizedColumns.Except(customizedColumns, idComparer).ToList();
            foreach (var displayField in toDelete)
            {
                var p = new DynamicParameters();
                p.Add("@displayFieldId", displayField.DisplayFieldId.Value);
                p.Add("@messageViewId", messageViewId);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_CustomizedColumnsInMessageViews_Delete");
            }
        }

        /// <summary>
        /// Same id-difference delete as for customized columns, applied to the fields of a log
        /// view.
        /// </summary>
        internal void WithoutTransaction_DeleteFieldsInLogView(Int32 logViewId, List<DisplayField> fields, List<DisplayField> oldFields, Guid? correlationId)
        {
            if (fields == null)
            {
                fields = new List<DisplayField>();
            }

            var idComparer = new DisplayField_Id_Comparer();
            var toDelete = oldFields.Except(fields, idComparer).ToList();
            foreach (var displayField in toDelete)
            {
                var p = new DynamicParameters();
                p.Add("@displayFieldId", displayField.DisplayFieldId.Value);
                p.Add("@logViewId", logViewId);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);
                Execute(p, "cnfg_DisplayFieldsInLogViews_Delete");
            }
        }
        /// <summary>
        /// Unlike the group-by version, the id is passed as the nullable property itself and the
        /// renaming is sent unchanged, so a blank string is not turned into null.
        /// </summary>
        internal void WithoutTransaction_InsertOrUpdateCustomizedColumnsInMessageView(Int32 messageViewId, List<DisplayField> customizedColumns, List<DisplayField> oldCustomizedColumns, Guid? correlationId)
        {
            if (customizedColumns == null || customizedColumns.Count == 0)
            {
                return;
            }

            if (oldCustomizedColumns == null)
            {
                oldCustomizedColumns = new List<DisplayField>();
            }

            var idComparer = new DisplayField_Id_Comparer();
            foreach (var displayField in customizedColumns)
            {
                var p = new DynamicParameters();
                p.Add("@displayFieldId", displayField.DisplayFieldId);
                p.Add("@messageViewId", messageViewId);
                p.Add("@order", displayField.Order);
                p.Add("@artifactRenaming", displayField.ArtifactRenaming);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);

                // FirstOrDefault takes the first old entry with a matching id, so duplicate ids in
                // the old list do not throw here.
                var oldDisplayField = oldCustomizedColumns.FirstOrDefault(d => idComparer.Equals(displayField, d));
                // No old entry means an insert; otherwise an update runs only when Order differs
                // or Strings.Compare reports that the renamings do not match.
                if (oldDisplayField == null)
                {
                    Execute(p, "cnfg_CustomizedColumnsInMessageViews_Insert");
                }
                else if (oldDisplayField.Order != displayField.Order || !Strings.Compare(oldDisplayField.ArtifactRenaming, displayField.ArtifactRenaming, false))
                {
                    Execute(p, "cnfg_CustomizedColumnsInMessageViews_Update");
                }
            }
        }
        /// <summary>
        /// Log view fields carry no order parameter, so only a change in renaming leads to an
        /// update.
        /// </summary>
        internal void WithoutTransaction_InsertOrUpdateFieldsInLogView(Int32 logViewId, List<DisplayField> fields, List<DisplayField> oldFields, Guid? correlationId)
        {
            if (fields == null || fields.Count == 0)
            {
                return;
            }

            if (oldFields == null)
            {
                oldFields = new List<DisplayField>();
            }

            var idComparer = new DisplayField_Id_Comparer();
            foreach (var displayField in fields)
            {
                var p = new DynamicParameters();
                p.Add("@displayFieldId", displayField.DisplayFieldId);
                p.Add("@logViewId", logViewId);
                p.Add("@artifactRenaming", displayField.ArtifactRenaming);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);

                // The same lookup by id as for customized columns, with no exception on duplicate
                // old ids.
                var oldDisplayField = oldFields.FirstOrDefault(d => idComparer.Equals(displayField, d));
                if (oldDisplayField == null)
                {
                    Execute(p, "cnfg_DisplayFieldsInLogViews_Insert");
                }
                else if (!Strings.Compare(oldDisplayField.ArtifactRenaming, displayField.ArtifactRenaming, false))
                {
                    Execute(p, "cnfg_DisplayFieldsInLogViews_Update");
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Opens one connection per call and disposes it when the using block ends. Dapper's
        /// default buffered Query runs the mapping lambda for every row before Query returns, so
        /// the list is complete by then. Each row is cut into eight objects, and consecutive rows
        /// with the same DisplayFieldId are merged into the first one. This relies on the procedure
        /// returning a field's rows next to each other. For example, ids 5,5,7 give two fields, but
        /// 5,7,5 give three entries.
        /// </summary>
        private IEnumerable<DisplayField> Query(DynamicParameters p, string procedureName)
        {
            DisplayField displayFieldCurrent = null;
            var displayFields = new List<DisplayField>();

            using (var connection = GetSqlConnection())
            {
                // Dapper starts a new object at each named column in this order, so the
                // procedure's result columns must contain these names in the same sequence.
                const string splitOn = "EventDetailId,RepositoryId,SearchFieldId,SearchFieldDataTypeId,EventCommentId,ResourceDetailId,ResourceDynamicValueId";
                connection.Query<DisplayField, EventDetail, Repository, SearchField, SearchFieldDataType, EventComment, ResourceDetail, ResourceDynamicValue, DisplayField>(procedureName, (df, ed, r, sf, sfdt, ec, rd, rdv) =>
                {
                    // A new id starts a new field; a repeat of the current id adds its joined
                    // objects to the field already in the list.
                    if (displayFieldCurrent == null || displayFieldCurrent.DisplayFieldId != df.DisplayFieldId)
                    {
                        displayFields.Add(df);
                        displayFieldCurrent = df;
                    }

                    // A joined object is kept only when it matches the field's type, so null or
                    // unrelated columns from other joins are ignored; a later row of the same
                    // field overwrites an earlier one.
                    if (ed != null && displayFieldCurrent.DisplayFieldType == DisplayFieldType.Event)
                    {
                        displayFieldCurrent.EventDetail = ed;
                    }

                    if (r != null && displayFieldCurrent.DisplayFieldType == DisplayFieldType.Repository)
                    {
                        displayFieldCurrent.Repository = r;
                    }

                    if (sf != null && displayFieldCurrent.DisplayFieldType == DisplayFieldType.Search)
                    {
                        displayFieldCurrent.SearchField = sf;
                        // The data type is set even when it is null, because it belongs to the
                        // search field read from the same row.
                        displayFieldCurrent.SearchField.SearchFieldDataType = sfdt;
                    }

                    if (ec != null && displayFieldCurrent.DisplayFieldType == DisplayFieldType.Comment)
                    {
                        displayFieldCurrent.EventComment = ec;
                    }

                    if (rd != null && displayFieldCurrent.DisplayFieldType == DisplayFieldType.ResourceDetail)
                    {
                        displayFieldCurrent.ResourceDetail = rd;
                    }

                    if (rdv != null && displayFieldCurrent.DisplayFieldType == DisplayFieldType.ResourceDynamicValue)
                    {
                        displayFieldCurrent.ResourceDynamicValue = rdv;
                    }

                    // Dapper's own list of these return values is discarded; only displayFields is
                    // returned.
                    return df;
                }, p, splitOn: splitOn, commandType: CommandType.StoredProcedure);
            }

            return displayFields;
        }

        /// <summary>
        /// The same grouping as Query with a five-way split, so resource detail and resource
        /// dynamic value fields come back without their related object.
        /// </summary>
        private IEnumerable<DisplayField> QueryLogView(DynamicParameters p, string procedureName)
        {
            DisplayField displayFieldCurrent = null;
            var displayFields = new List<DisplayField>();
            using (var connection = GetSqlConnection())
            {
                const string splitOn = "EventDetailId,RepositoryId,SearchFieldId,SearchFieldDataTypeId,EventCommentId";
                connection.Query<DisplayField, EventDetail, Repository, SearchField, SearchFieldDataType, EventComment, DisplayField>(procedureName, (df, ed, r, sf, sfdt, ec) =>
                {
                    if (displayFieldCurrent == null || displayFieldCurrent.DisplayFieldId != df.DisplayFieldId)
                    {
                        displayFields.Add(df);
                        displayFieldCurrent = df;
                    }

                    if (ed != null && displayFieldCurrent.DisplayFieldType == DisplayFieldType.Event)
                    {
                        displayFieldCurrent.EventDetail = ed;
                    }

                    if (r != null && displayFieldCurrent.DisplayFieldType == DisplayFieldType.Repository)
                    {
                        displayFieldCurrent.Repository = r;
                    }

                    if (sf != null && displayFieldCurrent.DisplayFieldType == DisplayFieldType.Search)
                    {
                        displayFieldCurrent.SearchField = sf;
                        displayFieldCurrent.SearchField.SearchFieldDataType = sfdt;
                    }

                    if (ec != null && displayFieldCurrent.DisplayFieldType == DisplayFieldType.Comment)
                    {
                        displayFieldCurrent.EventComment = ec;
                    }

                    return df;
                }, p, splitOn: splitOn, commandType: CommandType.StoredProcedure);
            }

            return displayFields;
        }
        #endregion
    }
}
