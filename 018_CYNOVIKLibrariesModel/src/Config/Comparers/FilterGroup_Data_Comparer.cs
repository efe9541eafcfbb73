/*
 * Decides equality from parent group, message view, restriction type, logical operator and display
 * order only, so a copy of a group with another id and other children compares equal to the first.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    /// <summary>
    /// Compares the stored fields of two filter groups; the id, audit fields and the child groups and
    /// filters are ignored.
    /// </summary>
    public class FilterGroup_Data_Comparer : IEqualityComparer<FilterGroup>
    {
        public bool Equals(FilterGroup x, FilterGroup y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            if (x.ParentFilterGroupId != y.ParentFilterGroupId) return false;
            if (x.MessageViewId != y.MessageViewId) return false;
            if (x.RestrictionType != y.RestrictionType) return false;
            if (x.LogicalOperatorId != y.LogicalOperatorId) return false;
            return x.DisplayOrder == y.DisplayOrder;
        }

        public int GetHashCode(FilterGroup obj)
        {
            if (obj != null)
            {
                // Hashes the same five fields that Equals compares, so equal groups get the same
                // hash; a missing parent or message view hashes as -1 or -2 rather than 0, which
                // keeps null apart from an id of 0.
                return ((((obj.ParentFilterGroupId.HasValue ? obj.ParentFilterGroupId.GetHashCode() : -1) * 16777619 ^ (obj.MessageViewId.HasValue ? obj.MessageViewId.GetHashCode() : -2)) * 16777619 ^ obj.RestrictionType.GetHashCode()) * 16777619 ^ obj.LogicalOperatorId.GetHashCode()) * 16777619 ^ obj.DisplayOrder.GetHashCode();
            }
            return 0;
        }
    }
}
