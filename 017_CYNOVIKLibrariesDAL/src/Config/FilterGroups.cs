/*
 * Stores and loads the trees of filter groups and filters that belong to a message view, through
 * stored procedures called with Dapper. Loading maps flat joined rows into groups with their
 * filters, then nests the groups by ParentFilterGroupId. Saving compares the entered tree with the
 * stored one. WithoutTransaction_Delete hard-deletes what is gone, and
 * WithoutTransaction_InsertOrUpdate clears the ids of items not found among the old ones. It then
 * walks the tree top-down, saving each group before its filters and child groups so that the
 * children can use the parent's new id.
 */
using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class FilterGroups : DataAccess
    {
        #region Constructors

        public FilterGroups(String connectionString, String currentUser)
            : base(connectionString, currentUser)
        { }

        #endregion Constructors

        #region Select By SearchView Id

        /// <summary>
        /// Returns only the root groups; each holds its filters and its nested FilterGroups, built
        /// by Query.
        /// </summary>
        public List<FilterGroup> SelectByLogView(Int32 logViewId)
        {
            DynamicParameters p = new DynamicParameters();

            p.Add("@messageViewId", logViewId);

            return Query(p, "cnfg_FilterGroups_SelectByMessageViewId");
        }

        #endregion Select By SearchView Id

        #region Insert/Update

        /// <summary>
        /// oldFilterGroups should be the tree that is stored now for the view, for example from
        /// SelectByLogView. Returns the same filterGroups list with ids filled in by inserts, or an
        /// empty list when filterGroups is null. Nothing is deleted here; removed items are handled
        /// by WithoutTransaction_Delete.
        /// </summary>
        public List<FilterGroup> WithoutTransaction_InsertOrUpdate(Int32 logViewId, RestrictionType restrictionType, List<FilterGroup> filterGroups, List<FilterGroup> oldFilterGroups, Guid correlationId)
        {
            if (filterGroups == null)
                return new List<FilterGroup>();

            if (oldFilterGroups == null)
                oldFilterGroups = new List<FilterGroup>();

            List<Filter> allEnteredFilters = GetAllFilters(filterGroups);
            List<Filter> allOldFilters = GetAllFilters(oldFilterGroups);

            // An entered filter with no match among the old filters, per FilterComparer, loses its
            // id, so the save inserts it as a new row instead of updating by that id.
            foreach (Filter filter in allEnteredFilters.Except(allOldFilters, new FilterComparer()).ToList())
                filter.FilterId = null;

            List<FilterGroup> allEnteredFilterGroups = GetAllFilterGroups(filterGroups);
            List<FilterGroup> allOldFilterGroups = GetAllFilterGroups(oldFilterGroups);

            // Groups get the same treatment: no match among the old groups means the group is
            // inserted rather than updated.
            foreach (FilterGroup filterGroup in allEnteredFilterGroups.Except(allOldFilterGroups, new FilterGroupComparer()).ToList())
                filterGroup.FilterGroupId = null;

            // Starts the recursive save at the roots with no parent id, passing the flattened old
            // lists so that matches are found at any depth.
            return WithoutTransaction_InsertOrUpdateFilterGroup(logViewId, restrictionType, null, filterGroups, allOldFilterGroups, allOldFilters, correlationId);
        }

        #endregion Insert/Update

        #region Delete Old FilterGroups

        /// <summary>
        /// Hard-deletes every old filter and group that has no match in the entered tree; with
        /// filterGroups null, everything old is deleted. Old items must carry ids, because .Value
        /// is read from them.
        /// </summary>
        internal void WithoutTransaction_Delete(Int32 logViewId, RestrictionType restrictionType, List<FilterGroup> filterGroups, List<FilterGroup> oldFilterGroups, Guid correlationId)
        {
            if (oldFilterGroups == null || oldFilterGroups.Count == 0)
                return;

            List<Filter> allEnteredFilters = GetAllFilters(filterGroups);
            List<Filter> allOldFilters = GetAllFilters(oldFilterGroups);

            // Filters are deleted before groups, so a group's removed filters are gone before the
            // group row itself is deleted.
            foreach (Filter filter in allOldFilters.Except(allEnteredFilters, new FilterComparer()).ToList())
                DeleteHard_Filter(filter, correlationId);

            List<FilterGroup> allEnteredFilterGroups = GetAllFilterGroups(filterGroups);
            List<FilterGroup> allOldFilterGroups = GetAllFilterGroups(oldFilterGroups);

            foreach (FilterGroup filterGroup in allOldFilterGroups.Except(allEnteredFilterGroups, new FilterGroupComparer()).ToList())
            {
                DeleteHard_FilterGroup(filterGroup, correlationId);

                // The deleted group's old children are detached in memory, so these shared objects
                // no longer point at a removed id. The children themselves are deleted only if
                // they are also missing from the entered tree.
                foreach (FilterGroup filterGroupItem in allOldFilterGroups.Where(fg => fg.ParentFilterGroupId == filterGroup.FilterGroupId))
                    filterGroupItem.ParentFilterGroupId = null;
            }
        }

        /// <summary>
        /// Hard-deletes every filter and filter group of the view.
        /// </summary>
        public void DeleteFilterGroupsFromView(Int32 logViewId)
        {
            // Loads the stored tree and passes it as the old tree with no entered groups, so every
            // stored filter and group is hard-deleted under one fresh correlation id.
            WithoutTransaction_Delete(logViewId, default(RestrictionType), null, SelectByLogView(logViewId), Guid.NewGuid());
        }

        /// <summary>
        /// Inserts only this group row, not its filters or child groups, and writes the new id back
        /// onto the passed object.
        /// </summary>
        public FilterGroup Insert(FilterGroup filterGroup)
        {
            return Insert(filterGroup, Guid.NewGuid());
        }

        /// <summary>
        /// Gets all the filter links in the nested filter groups
        /// </summary>
        private List<Filter> GetAllFilters(List<FilterGroup> filterGroups)
        {
            List<Filter> filters = new List<Filter>();

            if (filterGroups == null)
                return filters;

            // Depth-first: a group's own filters come before those of its descendants, and a group
            // with null Filters adds nothing.
            foreach (FilterGroup filterGroup in filterGroups)
            {
                if (filterGroup.Filters != null)
                    filters.AddRange(filterGroup.Filters);

                filters.AddRange(GetAllFilters(filterGroup.FilterGroups));
            }

            return filters;
        }

        /// <summary>
        /// Gets all the filter groups in the nested filter groups
        /// </summary>
        private List<FilterGroup> GetAllFilterGroups(List<FilterGroup> filterGroups)
        {
            List<FilterGroup> allFilterGroups = new List<FilterGroup>();

            if (filterGroups == null)
                return allFilterGroups;

            // Adds a whole level before descending; for example, roots A and B where A holds A1
            // give [A, B, A1].
            allFilterGroups.AddRange(filterGroups);

            foreach (FilterGroup filterGroup in filterGroups)
                allFilterGroups.AddRange(GetAllFilterGroups(filterGroup.FilterGroups));

            return allFilterGroups;
        }

        #endregion Delete Old FilterGroups

        #region Insert/Update Filter Groups

        /// <summary>
        /// Saves each group of this level under parentFilterGroupId, then its filters, then
        /// recurses into its children with the group's own id as their parent. Returns the same
        /// list with ids set, or null for a null list, so a missing child list stays null.
        /// </summary>
        private List<FilterGroup> WithoutTransaction_InsertOrUpdateFilterGroup(Int32 logViewId, RestrictionType restrictionType, Int32? parentFilterGroupId, List<FilterGroup> filterGroups, List<FilterGroup> oldAllFilterGroups, List<Filter> oldFilters, Guid correlationId)
        {
            if (filterGroups == null)
                return null;

            foreach (FilterGroup parentFilterGroup in filterGroups)
            {
                // View, restriction type and parent are overwritten from the call, so a group's
                // stored position follows where it sits in the entered tree, not the values it
                // arrived with.
                parentFilterGroup.MessageViewId = logViewId;
                parentFilterGroup.RestrictionType = restrictionType;
                parentFilterGroup.ParentFilterGroupId = parentFilterGroupId;

                if (parentFilterGroup.FilterGroupId != null)
                {
                    FilterGroup_Id_Comparer idComparer = new FilterGroup_Id_Comparer();
                    FilterGroup_Data_Comparer dataComparer = new FilterGroup_Data_Comparer();

                    // Matches by id among all old groups at any depth; SingleOrDefault throws if
                    // more than one old group matches.
                    FilterGroup oldFilterGroup = oldAllFilterGroups.SingleOrDefault(fg => idComparer.Equals(fg, parentFilterGroup));

                    // Updates when the group is absent from the old list or its data differs, so
                    // an unchanged group costs no call. A null id means the group is new: it is
                    // inserted and takes the returned id.
                    if (oldFilterGroup == null || !dataComparer.Equals(parentFilterGroup, oldFilterGroup))
                        Update(parentFilterGroup, correlationId);
                }
                else
                    parentFilterGroup.FilterGroupId = Insert(parentFilterGroup, correlationId).FilterGroupId;

                // The filters returned by the procedures replace the entered ones, so the caller's
                // tree ends up holding the stored rows with their ids.
                List<Filter> filterLinks = new List<Filter>();

                foreach (Filter filterLink in parentFilterGroup.Filters)
                {
                    // Each filter is pointed at its group, whose id is set here because the group
                    // was just matched, updated or inserted.
                    filterLink.FilterGroupId = (parentFilterGroup.FilterGroupId.Value);
                    filterLinks.Add(WithoutTransaction_InsertOrUpdateFilter(filterLink, oldFilters, correlationId));
                }

                parentFilterGroup.Filters = filterLinks;
                // Children are saved only after their parent, because they need its id as
                // ParentFilterGroupId.
                parentFilterGroup.FilterGroups = WithoutTransaction_InsertOrUpdateFilterGroup(logViewId, restrictionType, parentFilterGroup.FilterGroupId.Value, parentFilterGroup.FilterGroups, oldAllFilterGroups, oldFilters, correlationId);
            }

            return filterGroups;
        }

        #endregion Insert/Update Filter Groups

        #region Helper Methods

        /// <summary>
        /// Nulls every group id and filter id in the tree, so a later
        /// WithoutTransaction_InsertOrUpdate inserts all of them as new rows.
        /// </summary>
        internal void ClearFilterGroupIdsAndFilterIds(List<FilterGroup> filterGroups)
        {
            if (filterGroups != null)
                foreach (FilterGroup filterGroup in filterGroups)
                {
                    filterGroup.FilterGroupId = null;

                    if (filterGroup.Filters != null)
                        foreach (Filter filter in filterGroup.Filters)
                            filter.FilterId = null;

                    ClearFilterGroupIdsAndFilterIds(filterGroup.FilterGroups);
                }
        }

        #endregion Helper Methods

        #region Data Access

        #region Delete Data Access

        /// <summary>
        /// Deletes one group row by its id, which must be set.
        /// </summary>
        private void DeleteHard_FilterGroup(FilterGroup filterGroup, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@filterGroupId", filterGroup.FilterGroupId.Value);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            Execute(p, "cnfg_FilterGroups_DeleteHard");
        }

        private void DeleteHard_Filter(Filter filter, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@filterId", filter.FilterId.Value);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            Execute(p, "cnfg_Filters_DeleteHard");
        }

        #endregion Delete Data Access

        #region Filter Group Data Access

        /// <summary>
        /// The returned row is only checked: Single throws if the procedure yields no group or more
        /// than one distinct group. The passed object is returned unchanged.
        /// </summary>
        private FilterGroup Update(FilterGroup filterGroup, Guid correlationId)
        {
            DynamicParameters p = CreateDefaultParameters(filterGroup, correlationId);
            p.Add("@filterGroupId", filterGroup.FilterGroupId.Value);

            QueryWithoutTree(p, "cnfg_FilterGroups_Update").Single();

            return filterGroup;
        }

        private FilterGroup Insert(FilterGroup filterGroup, Guid correlationId)
        {
            DynamicParameters p = CreateDefaultParameters(filterGroup, correlationId);
            // The procedure must return exactly one group; only its FilterGroupId is copied back.
            var returned = QueryWithoutTree(p, "cnfg_FilterGroups_Insert").Single();
            filterGroup.FilterGroupId = returned.FilterGroupId;

            return filterGroup;
        }

        private DynamicParameters CreateDefaultParameters(FilterGroup filterGroup, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();

            // A null parent marks a root group. The null is sent with an explicit Int32 type, so
            // the parameter is still typed.
            if (filterGroup.ParentFilterGroupId != null)
                p.Add("@parentFilterGroupId", filterGroup.ParentFilterGroupId.Value);
            else
                p.Add("@parentFilterGroupId", dbType: DbType.Int32, value: null);


            p.Add("@logicalOperatorId", filterGroup.LogicalOperatorId);
            p.Add("@messageViewId", filterGroup.MessageViewId);
            p.Add("@displayOrder", filterGroup.DisplayOrder);

            // The enum is sent as its integer value.
            p.Add("@restrictionType", (Int32)filterGroup.RestrictionType, dbType: DbType.Int32);

            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            return p;
        }

        #endregion Filter Group Data Access

        #region Filter Data Access

        /// <summary>
        /// Returns the filter as stored: the procedure's row after an insert or update, or the same
        /// object when an existing filter is unchanged.
        /// </summary>
        private Filter WithoutTransaction_InsertOrUpdateFilter(Filter filter, List<Filter> oldFilters, Guid correlationId)
        {
            DynamicParameters p = CreateDefaultFilterParameters(filter, correlationId);

            if (filter.FilterId != null)
            {
                Filter_Id_Comparer idComparer = new Filter_Id_Comparer();
                Filter_Data_Comparer dataComparer = new Filter_Data_Comparer();

                // Looks the filter up among all old filters by id; SingleOrDefault throws on more
                // than one match.
                Filter oldFilter = oldFilters.SingleOrDefault(fg => idComparer.Equals(fg, filter));

                // A filter that has an id but no old match, or has changed data, is updated by
                // that id.
                if (oldFilter == null || !dataComparer.Equals(filter, oldFilter))
                {
                    p.Add("@filterId", filter.FilterId.Value);

                    return Query_Filter(p, "cnfg_Filters_Update").Single();
                }
                else
                    return filter;
            }
            else
                return Query_Filter(p, "cnfg_Filters_Insert").Single();
        }

        private DynamicParameters CreateDefaultFilterParameters(Filter filter, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();

            // Each nullable link id is sent as its value, or as a null parameter when it is unset.
            if (filter.SearchFieldId != null)
                p.Add("@searchFieldId", filter.SearchFieldId.Value);
            else
                p.Add("@searchFieldId", null);

            if (filter.EventDetailId != null)
                p.Add("@eventDetailId", filter.EventDetailId.Value);
            else
                p.Add("@eventDetailId", null);

            if (filter.EventCommentId != null)
                p.Add("@eventCommentId", filter.EventCommentId.Value);
            else
                p.Add("@eventCommentId", null);

            p.Add("@logicalOperatorId", filter.LogicalOperatorId);
            p.Add("@mathematicalOperatorId", filter.MathematicalOperatorId);
            p.Add("@filterGroupId", filter.FilterGroupId);
            p.Add("@displayOrder", filter.DisplayOrder);
            p.Add("@value", filter.Value);
            p.Add("@placeholder", filter.Placeholder);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            return p;
        }

        #endregion Filter Data Access

        #region Query

        private List<Filter> Query_Filter(DynamicParameters p, String procedureName)
        {
            List<Filter> filterLinks = new List<Filter>();

            // The connection is disposed once ToList has materialized the rows.
            using (SqlConnection cn = GetSqlConnection())
                filterLinks = cn.Query<Filter>(procedureName, p, commandType: CommandType.StoredProcedure).ToList();

            return filterLinks;
        }

        /// <summary>
        /// Expects rows that join each group with its filters, where the columns from FilterId
        /// onward map to the Filter. A group without filters arrives as one row with a null Filter.
        /// </summary>
        private List<FilterGroup> Query(DynamicParameters p, String procedureName)
        {
            FilterGroup currentFilterGroup = null;
            List<FilterGroup> filterGroups = new List<FilterGroup>();

            using (SqlConnection cn = GetSqlConnection())
                cn.Query<FilterGroup, Filter, FilterGroup>(procedureName,
                                    (fg, f) =>
                                    {
                                        // A new group object starts only when the id differs from
                                        // the previous row's, so the rows of one group must arrive
                                        // next to each other. For example, group ids 5, 5, 7 give
                                        // two groups, the first with two filters, while 5, 7, 5
                                        // would give three.
                                        if (currentFilterGroup == null
                                            || currentFilterGroup.FilterGroupId != fg.FilterGroupId)
                                        {
                                            fg.Filters = new List<Filter>();
                                            fg.FilterGroups = new List<FilterGroup>();

                                            filterGroups.Add(fg);
                                            currentFilterGroup = fg;
                                        }

                                        if (f != null)
                                            currentFilterGroup.Filters.Add(f);

                                        return currentFilterGroup;
                                    }, p, splitOn: "FilterId", commandType: CommandType.StoredProcedure);

            // The flat list is nested afterwards; only groups reachable from a root with a null
            // parent are returned.
            return SetRecursiveChildrenFilterGroups(filterGroups, null);
        }

        private List<FilterGroup> QueryWithoutTree(DynamicParameters p, String procedureName)
        {
            // Returns one entry per group id, at any depth, without rebuilding the tree.
            using (SqlConnection cn = GetSqlConnection())
                return cn.Query<FilterGroup, Filter, FilterGroup>(procedureName, (fg, f) => fg, p, splitOn: "FilterId", commandType: CommandType.StoredProcedure)
                         .GroupBy(fg => fg.FilterGroupId)
                         .Select(g => g.First())
                         .ToList();
        }

        /// <summary>
        /// Picks the groups whose ParentFilterGroupId equals the given id, with null equal to null
        /// for roots, and attaches each one's children recursively. A group whose parent is not
        /// among the loaded groups is left out of the result.
        /// </summary>
        private List<FilterGroup> SetRecursiveChildrenFilterGroups(List<FilterGroup> filterGroups, Int32? parentFilterGroupId)
        {
            if (filterGroups == null)
                return null;

            List<FilterGroup> children = new List<FilterGroup>();
            foreach (FilterGroup filterGroup in filterGroups.Where(fg => fg.ParentFilterGroupId == parentFilterGroupId))
            {
                children.Add(filterGroup);
                filterGroup.FilterGroups = SetRecursiveChildrenFilterGroups(filterGroups, filterGroup.FilterGroupId);
            }

            return children;
        }

        #endregion Query

        #endregion Data Access
    }
}
