/*
 * Soft-deletes or restores configuration items that match a query and records the change through
 * Audit.NET. Delete and Restore both go through SetIsDelete. It first reads the matching items and
 * keeps those whose flag actually changes. It then builds before and after snapshots of their ids
 * and flags and opens an audit scope keyed by the caller's correlation id. Inside that scope it
 * runs an update built by QueryBuilder and adds a readable comment to the audit event, or error
 * details if the update throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Audit.Core;
using Audit.Core.Extensions;
using Humanizer;

using ConfigDeletedItem = CYNOVIK.Libraries.Model.Config.Interfaces.ConfigDeletedItem;
using IConfigItem = CYNOVIK.Libraries.Model.Config.Interfaces.IConfigItem;
using Event = CYNOVIK.Libraries.Model.Log.Event;
using AuditingItem = CYNOVIK.Libraries.Model.Transfigures.AuditingItem;

namespace CYNOVIK.Libraries.DAL.Base
{
    /// <summary>
    /// Restricts T to ConfigDeletedItem so every selected row carries an IsDeleted flag that
    /// SetIsDelete can compare and snapshot.
    /// </summary>
    public class DynamicDataAccessDelete<T> : DynamicDataAccess<T> where T : ConfigDeletedItem
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicDataAccessDelete{T}" /> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="configItemType">Type of the configuration item.</param>
        protected DynamicDataAccessDelete(string connectionString, string currentUser, Model.Config.Types.ConfigItemTypes configItemType) : base(connectionString, currentUser, configItemType) { }
        #endregion
        /// <summary>
        /// Marks the items matching the query as deleted.
        /// </summary>
        /// <param name="queryWhere">The query where.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        /// <returns></returns>
        public int Delete(List<Model.Queries.Interfaces.IQueryWhere> queryWhere, Guid correlationId)
        {
            // Passing true marks matches as deleted; the returned value is the row count reported
            // by the database update.
            return SetIsDelete(queryWhere, correlationId, true);
        }
        /// <summary>
        /// Restores the items matching the query.
        /// </summary>
        /// <param name="queryWhere">The query where.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        /// <returns></returns>
        public int Restore(List<Model.Queries.Interfaces.IQueryWhere> queryWhere, Guid correlationId)
        {
            // Passing false clears the deleted flag, so only matches that are currently deleted
            // are audited.
            return SetIsDelete(queryWhere, correlationId, false);
        }
        /// <summary>
        /// Sets the is delete.
        /// </summary>
        /// <param name="queryWhere">The query where.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        /// <param name="isDeleted">if set to <c>true</c> [is deleted].</param>
        /// <returns></returns>
        internal int SetIsDelete(List<Model.Queries.Interfaces.IQueryWhere> queryWhere, Guid correlationId, bool isDeleted)
        {
            // Generate Auditing.

            AuditingItem before = null;
            object after = null;
            var itemsToUpdateCount = 0;
            // Keeps only items whose flag differs from the target. For example, deleting 3 matches
            // where 1 is already deleted leaves 2 items here.
            var items = Select(queryWhere, null).Cast<ConfigDeletedItem>().Where(i => i.IsDeleted == !isDeleted).ToList();
            itemsToUpdateCount = items.Count;

            // One item gives a single before object and a single after object. Several give
            // parallel lists. None returns 0 without running the update or opening an audit scope.
            if (items.Count == 1)
            {
                var item = items.Single();
                before = new AuditingItem
                {
                    Type = item?.GetType().GetFullTypeName() ?? "Object",
                    Before = new { ItemId = item.GetItemId(), item.IsDeleted }
                };
                after = new { ItemId = item.GetItemId(), IsDeleted = isDeleted };
            }
            else if (items.Count > 1)
            {
                var beforeItems = new System.Collections.Generic.List<object>();
                var afterItems = new System.Collections.Generic.List<object>();

                foreach (var item in items)
                {
                    beforeItems.Add(new { ItemId = item.GetItemId(), item.IsDeleted });
                    afterItems.Add(new { ItemId = item.GetItemId(), IsDeleted = isDeleted });
                }

                // For several items the recorded Type is the full name of the list type, not of
                // the element type.
                before = new AuditingItem { Type = items?.GetType().GetFullTypeName() ?? "Object", Before = beforeItems};
                after = afterItems;
            }
            else
                return 0;

            // Humanizer turns the enum value into title-case words used in audit comments;
            // ToQuantity later pluralizes it, e.g. "Widget" with 3 becomes "3 Widgets".
            var friendlyName = ConfigItemType.Humanize().Transform(To.TitleCase);
            // The audit event carries the before snapshot and the correlation id, with event type
            // "<ConfigItemType>:Update", and is stored through the logging data provider under the
            // current user.
            using (var scopeEx = AuditScope.Create(new AuditScopeOptions
            {
                AuditEvent = new NAudit.CorrelatedAuditEvent(correlationId, before)
                {
                    EventType = string.Format("{0}:Update", ConfigItemType)
                },
                DataProvider = new NAudit.GallerelLogAuditsDataProvider(connectionString, currentUser)
            }))
            {
                var qb = new Helpers.QueryBuilder(currentUser);
                // The update is built from the original queryWhere, not from the filtered item
                // list, so its row count comes from the database.
                qb.SetIsDelete(ConfigItemType, queryWhere, isDeleted);

                try
                {
                    var count = ExecuteRawAndCount(qb.ToString(), qb.Parameters);
                    ((NAudit.CorrelatedAuditEvent)scopeEx.Event).Item.After = after;
                    // Uses the bare name when exactly one item was pre-selected, otherwise the
                    // name quantified by the database count.
                    scopeEx.Comment((itemsToUpdateCount == 1 ? friendlyName : friendlyName.ToQuantity(count)) + " was " + (isDeleted ? "deleted" : "restored"));

                    return count;
                }
                catch (Exception ex)
                {
                    // Uses the pre-selected count because no database count exists after a
                    // failure.
                    scopeEx.Comment("Failed to set " + (itemsToUpdateCount == 1 ? friendlyName : friendlyName.ToQuantity(itemsToUpdateCount)) + " as " + (isDeleted ? "deleted" : "restored"));
                    scopeEx.Comment("Error: " + ex.Message);
                    scopeEx.SetCustomField("LogAuditLevel", Model.Log.LogAuditLevel.Error, false);
                    // Rethrows with the original stack after the scope has been tagged at error
                    // level.
                    throw;
                }
            }
        }
    }
}
