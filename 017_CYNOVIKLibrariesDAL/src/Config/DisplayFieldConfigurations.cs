/*
 * Reads and writes display field configurations and the ordered display fields linked to each,
 * through stored procedures run with Dapper. Every read goes through the private Query method,
 * which maps one joined result set into configurations, each with its display fields and each
 * field's type-specific detail object. Insert and Update write the configuration row and then
 * reconcile its display field links inside one TransactionScope. After the scope ends, they
 * re-read the record with SelectById. Write calls carry the current user and a correlation id;
 * Insert and Update generate a sequential GUID when the caller passes none.
 */
using System;
using System.Linq;
using System.Transactions;
using System.Collections.Generic;
using Dapper;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.DAL.Base;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Uses connectionString, currentUser, GetSqlConnection, Execute and Count from DataAccess.
    /// Each method builds its own DynamicParameters, so an instance keeps no per-call state between
    /// calls.
    /// </summary>
    public class DisplayFieldConfigurations : DataAccess
    {
        public DisplayFieldConfigurations(string connectionString, string currentUser) : base(connectionString, currentUser) { }

        /// <summary>
        /// Selects a single <i>DisplayFieldConfiguration</i> record from the database.
        /// </summary>
        /// <param name="displayFieldConfigurationId">The numeric <i>id</i> of the <i>DisplayFieldConfiguration</i> to select.</param>
        /// <returns>A <i>DisplayFieldConfiguration</i> object for the matching <i>DisplayFieldConfigurationId</i>.</returns>
        [Obsolete("Use SelectById", true)]
        public DisplayFieldConfiguration SelectByKey(int displayFieldConfigurationId)
        {
            // The Obsolete attribute has its error flag set, so any call to this method in source
            // fails to compile; the body only forwards to SelectById.
            return SelectById(displayFieldConfigurationId);
        }

        /// <summary>
        /// Selects a single <i>DisplayFieldConfiguration</i> record from the database.
        /// </summary>
        /// <param name="displayFieldConfigurationId">The numeric <i>id</i> of the <i>DisplayFieldConfiguration</i> to select.</param>
        /// <returns>A <i>DisplayFieldConfiguration</i> object for the matching <i>DisplayFieldConfigurationId</i>.</returns>
        public DisplayFieldConfiguration SelectById(int displayFieldConfigurationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@displayFieldConfigurationId", displayFieldConfigurationId);

            // Query returns a fully built list, so FirstOrDefault gives null when the procedure
            // yields no row for the id.
            return Query(p, "cnfg_DisplayFieldConfigurations_SelectByKey").FirstOrDefault();
        }

        /// <summary>
        /// Selects all <i>DisplayFieldConfiguration</i> records from the database.
        /// </summary>
        /// <returns>A list of <i>DisplayFieldConfiguration</i> objects.</returns>
        public List<DisplayFieldConfiguration> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter, DisplayFieldViewType displayFieldViewType, string orderBy)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            // Optional parameters are added only when set, so an omitted one takes whatever
            // default the stored procedure declares. An empty filter is left out, but a
            // whitespace-only filter is still sent.
            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            // Both the value 0 (all types) and ActiveAlert leave @viewType out entirely, so either
            // one sends no view type to the procedure.
            if (displayFieldViewType != 0 &&  //0 is ALL
                displayFieldViewType != DisplayFieldViewType.ActiveAlert) //ActiveAlert, not supported
            {
                p.Add("@viewType", displayFieldViewType);
            }
            if (!(String.IsNullOrWhiteSpace(orderBy)))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_DisplayFieldConfigurations_SelectAll").ToList();
        }


        /// <summary>
        /// Counts all <i>DisplayFieldConfiguration</i> records from the database.
        /// </summary>
        /// <returns>The number of <i>DisplayFieldConfiguration</i> objects.</returns>
        public int CountAll(bool includeDeleted, string filter, DisplayFieldViewType displayFieldViewType)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!String.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            // Uses the same filter and view type rules as SelectAll, so both calls receive
            // identical filtering parameters; paging and ordering are not sent.
            if (displayFieldViewType != 0 &&  //0 is ALL
                displayFieldViewType != DisplayFieldViewType.ActiveAlert) //ActiveAlert, not supported
            {
                p.Add("@viewType", displayFieldViewType);
            }

            return Count(p, "cnfg_DisplayFieldConfigurations_CountAll");
        }

        /// <summary>
        /// Updates an existing <i>DisplayFieldConfiguration</i> to the database.
        /// </summary>
        /// <param name="displayFieldConfiguration">A <i>DisplayFieldConfiguration</i> object to update.</param>
        /// <returns>A <i>DisplayFieldConfiguration</i> object that has been updated.</returns>
        public DisplayFieldConfiguration Update(DisplayFieldConfiguration displayFieldConfiguration, Guid? correlationId)
        {
            // One correlation id covers the configuration update and every link delete, insert and
            // update below.
            if (!correlationId.HasValue)
            {
                correlationId = SequentialGuid.NewSequentialGuid();
            }

            DynamicParameters p = new DynamicParameters();
            // Value throws when the configuration has no id, so Update needs a record that already
            // has one.
            p.Add("@displayFieldConfigurationId", displayFieldConfiguration.DisplayFieldConfigurationId.Value);
            p.Add("@name", displayFieldConfiguration.Name);
            p.Add("@description", displayFieldConfiguration.Description);
            p.Add("@viewType", displayFieldConfiguration.ViewType);
            p.Add("@isDeleted", displayFieldConfiguration.IsDeleted);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            DisplayFieldConfiguration newMessageViewConfiguration;

            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required))
            {

                DisplayFields displayFields = new DisplayFields(connectionString, currentUser);

                // The links as stored before this update are read first, inside the scope. Both
                // helper calls below compare against this snapshot.
                List<DisplayField> oldDisplayFields = displayFields.SelectForDisplayFieldConfiguration(displayFieldConfiguration.DisplayFieldConfigurationId.Value);

                // First throws if the procedure returns no row; the scope is then disposed without
                // Complete, so nothing is committed.
                newMessageViewConfiguration = Query(p, "cnfg_DisplayFieldConfigurations_Update").First();

                // The caller's requested display fields are copied onto the returned row, because
                // the helpers read the target list from the object they are given.
                newMessageViewConfiguration.DisplayFields = displayFieldConfiguration.DisplayFields;
                // Removals run before inserts and updates, and both steps use the same old
                // snapshot.
                DeleteDisplayFieldsInDisplayFieldConfiguration(newMessageViewConfiguration, oldDisplayFields, correlationId.Value);
                InsertOrUpdateDisplayFieldsInDisplayFieldConfiguration(newMessageViewConfiguration, oldDisplayFields, correlationId.Value);

                // Without Complete, disposing the scope rolls back every write made above.
                ts.Complete();
            }

            // Re-read after the scope is disposed, so the returned object reflects the stored
            // links rather than the caller's copied list.
            return SelectById(newMessageViewConfiguration.DisplayFieldConfigurationId.Value);
        }

        public DisplayFieldConfiguration SelectForMessageView(int messageViewId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageViewId", messageViewId);

            // Returns null when no configuration is linked to the given message view id.
            return Query(p, "cnfg_DisplayFieldConfigurations_SelectByMessageViewId").FirstOrDefault();
        }

        public DisplayFieldConfiguration Insert(DisplayFieldConfiguration displayFieldConfiguration, Guid? correlationId)
        {
            if (!correlationId.HasValue)
            {
                correlationId = SequentialGuid.NewSequentialGuid();
            }

            DynamicParameters p = new DynamicParameters();
            p.Add("@name", displayFieldConfiguration.Name);
            p.Add("@description", displayFieldConfiguration.Description);
            p.Add("@viewType", displayFieldConfiguration.ViewType);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            DisplayFieldConfiguration newDisplayFieldConfigurations;

            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required))
            {
                newDisplayFieldConfigurations = Query(p, "cnfg_DisplayFieldConfigurations_Insert").First();

                newDisplayFieldConfigurations.DisplayFields = displayFieldConfiguration.DisplayFields;
                // Passing a null old list makes every incoming display field an insert, because a
                // new configuration has no prior links.
                InsertOrUpdateDisplayFieldsInDisplayFieldConfiguration(newDisplayFieldConfigurations, null, correlationId.Value);

                ts.Complete();
            }

            return SelectById(newDisplayFieldConfigurations.DisplayFieldConfigurationId.Value);
        }

        private void DeleteDisplayFieldsInDisplayFieldConfiguration(DisplayFieldConfiguration displayFieldConfiguration, List<DisplayField> oldDisplayFields, Guid correlationId)
        {
            // Old entries with no match in the incoming list under DisplayField_Id_Comparer are
            // removed. For example, suppose the old entries match A, B and C and the incoming list
            // holds B and D. Then A and C are deleted here, D is inserted by the next helper, and
            // B is updated only if its renaming or order changed. The incoming list must be
            // non-null, since Except throws on a null second sequence.
            var displayFieldsToDelete = oldDisplayFields.Except(displayFieldConfiguration.DisplayFields, new DisplayField_Id_Comparer()).ToList();

            foreach (var displayField in displayFieldsToDelete)
            {
                DynamicParameters p = new DynamicParameters();
                p.Add("@displayFieldConfigurationId", displayFieldConfiguration.DisplayFieldConfigurationId.Value);
                p.Add("@displayFieldId", displayField.DisplayFieldId.Value);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);

                Execute(p, "cnfg_DisplayFieldsInDisplayFieldConfigurations_DeleteByDisplayFieldIdAndDisplayFieldConfigurationId");
            }
        }

        private void InsertOrUpdateDisplayFieldsInDisplayFieldConfiguration(DisplayFieldConfiguration displayFieldConfiguration, List<DisplayField> oldDisplayFields, Guid correlationId)
        {
            // A null or empty incoming list returns before any write. A null old list is treated
            // as empty, so every field is then inserted.
            if (displayFieldConfiguration.DisplayFields == null || displayFieldConfiguration.DisplayFields.Count == 0)
            {
                return;
            }
            else if (oldDisplayFields == null)
            {
                oldDisplayFields = new List<DisplayField>();
            }

            foreach (var displayField in displayFieldConfiguration.DisplayFields)
            {
                DynamicParameters p = new DynamicParameters();
                p.Add("@displayFieldId", displayField.DisplayFieldId.Value);
                p.Add("@displayFieldConfigurationId", displayFieldConfiguration.DisplayFieldConfigurationId.Value);
                // A blank or whitespace-only renaming is stored as null.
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

                DisplayField_Id_Comparer cmp = new DisplayField_Id_Comparer();
                // An incoming field with no match in the old snapshot is new to this configuration
                // and is inserted. A matching field is a candidate for update.
                if (!oldDisplayFields.Contains(displayField, cmp))
                {
                    Execute(p, "cnfg_DisplayFieldsInDisplayFieldConfigurations_Insert");
                }
                else
                {
                    // Single throws if more than one old entry matches, so the snapshot may hold
                    // at most one entry per matching key.
                    DisplayField existingDisplayField = oldDisplayFields.Single(df => cmp.Equals(df, displayField));

                    // An unchanged renaming and order skips the call. The check uses the raw
                    // incoming value, so an existing null against an incoming blank string counts
                    // as a change, and the update writes null again.
                    if (existingDisplayField.ArtifactRenaming != displayField.ArtifactRenaming || existingDisplayField.Order != displayField.Order)
                    {
                        Execute(p, "cnfg_DisplayFieldsInDisplayFieldConfigurations_Update");
                    }
                }
            }
        }

        public virtual void Delete(DisplayFieldConfiguration displayFieldConfiguration, Guid? correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@displayFieldConfigurationId", displayFieldConfiguration.DisplayFieldConfigurationId.Value);
            p.Add("@domainUser", currentUser);

            if (correlationId != null)
            {
                p.Add("@correlationId", correlationId);
            }

            // TransactionScopeOption.Required joins an ambient transaction when the caller already
            // has one, so this delete commits or rolls back with the caller's work.
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required))
            {
                Execute(p, "cnfg_DisplayFieldConfigurations_Delete");

                ts.Complete();
            }
        }

        /// <summary>
        /// Selects a single <i>DisplayFieldConfiguration</i> record from the database.
        /// </summary>
        /// <param name="name">The name of the <i>DisplayFieldConfiguration</i> to select.</param>
        /// <returns>A <i>DisplayFieldConfiguration</i> object for the matching <i>Name</i>.</returns>
        public DisplayFieldConfiguration GetByName(string name)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", name);

            // Returns null when no configuration has the given name.
            return Query(p, "cnfg_DisplayFieldConfigurations_SelectByName").FirstOrDefault();
        }

        /// <summary>
        /// Executes a stored procedure and extracts <i>DisplayFieldConfiguration</i> objects from its result.
        /// </summary>
        /// <returns>A <i>List</i> of <i>DisplayFieldConfiguration</i> objects.</returns>
        private IEnumerable<DisplayFieldConfiguration> Query(DynamicParameters p, string procedureName)
        {
            // These variables live outside the callback so they persist across rows, while Dapper
            // invokes map once per row.
            DisplayFieldConfiguration current = null;
            DisplayField currentDisplayField = null;

            List<DisplayFieldConfiguration> displayFieldConfigurations = new List<DisplayFieldConfiguration>();

            using (var conn = GetSqlConnection())
            {
                // splitOn names the first column of each of the eight objects after the
                // configuration, so the result set must return them in this order. The null checks
                // below handle rows where Dapper supplies null for a part.
                conn.Query<DisplayFieldConfiguration, DisplayField, EventDetail, Repository, SearchField, SearchFieldDataType, EventComment, ResourceDetail, ResourceDynamicValue, DisplayFieldConfiguration>(
                sql: procedureName,
                param: p,
                splitOn: "DisplayFieldId,EventDetailId,RepositoryId,SearchFieldId,SearchFieldDataTypeId,EventCommentId,ResourceDetailId,ResourceDynamicValueId",
                commandType: System.Data.CommandType.StoredProcedure,
                map: (dfc, df, ed, r, sf, sfdt, ec, rd, rdv) =>
                {
                        // A new configuration starts whenever the id differs from the previous
                        // row's, so the procedure must return each configuration's rows together.
                        // Interleaved rows would split one configuration into several entries.
                        if (current == null || current.DisplayFieldConfigurationId !=
                            dfc.DisplayFieldConfigurationId)
                    {
                        dfc.DisplayFields = new List<DisplayField>();
                        displayFieldConfigurations.Add(dfc);
                        current = dfc;
                        currentDisplayField = null;
                    }

                    // A display field is added once per configuration. Repeated rows for it add
                    // nothing to the list and leave currentDisplayField pointing at the most
                    // recently added field.
                    if (df != null && !current.DisplayFields.Any(displayField => displayField.DisplayFieldId == df.DisplayFieldId))
                    {
                        current.DisplayFields.Add(df);
                        currentDisplayField = df;
                    }
                    // Detail objects attach to currentDisplayField only when df's type matches,
                    // and the == null guards keep the first value seen. For example, a
                    // SearchField-type field takes sf and its sfdt from its first row, and later
                    // rows for it change neither.
                    if (ed != null && df.DisplayFieldType == DisplayFieldType.EventDetail && currentDisplayField.EventDetail == null)
                    { currentDisplayField.EventDetail = ed; }
                    if (r != null && df.DisplayFieldType == DisplayFieldType.SourceCode && currentDisplayField.Repository == null)
                    { currentDisplayField.Repository = r; }
                    if (sf != null && df.DisplayFieldType == DisplayFieldType.SearchField && currentDisplayField.SearchField == null)
                    {
                        currentDisplayField.SearchField = sf;
                        currentDisplayField.SearchField.SearchFieldDataType = sfdt;
                    }
                    if (ec != null && df.DisplayFieldType == DisplayFieldType.EventComment && currentDisplayField.EventComment == null)
                    { currentDisplayField.EventComment = ec; }
                    // The Resources and ResourceDynamicValue branches test currentDisplayField's
                    // type and have no null guard. Each later row for that field therefore
                    // overwrites the value, leaving the last row's.
                    if (rd != null && currentDisplayField.DisplayFieldType == DisplayFieldType.Resources)
                    { currentDisplayField.ResourceDetail = rd; }
                    if (rdv != null && currentDisplayField.DisplayFieldType == DisplayFieldType.ResourceDynamicValue)
                    { currentDisplayField.ResourceDynamicValue = rdv; }

                    return dfc;
                }
                );
            }

            // Configurations come back in the order their first row appeared, each with its
            // display fields in first-seen order.
            return displayFieldConfigurations;
        }
    }
}
