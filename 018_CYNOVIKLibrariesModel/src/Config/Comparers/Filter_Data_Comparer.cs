/*
 * Two filters are equal only when group, filter type, search field, event detail, event comment,
 * resource detail, both operators, display order, Value and Placeholder all match, checked in that
 * order, with the first difference ending the comparison.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    /// <summary>
    /// Compares the stored fields of two filters; the id and audit fields are ignored. Value and
    /// Placeholder are compared case-sensitively.
    /// </summary>
    public class Filter_Data_Comparer : IEqualityComparer<Filter>
    {
        public bool Equals(Filter x, Filter y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            if (x.FilterGroupId != y.FilterGroupId) return false;
            if (x.FilterType != y.FilterType) return false;
            if (x.SearchFieldId != y.SearchFieldId) return false;
            if (x.EventDetailId != y.EventDetailId) return false;
            if (x.EventCommentId != y.EventCommentId) return false;
            if (x.ResourceDetailId != y.ResourceDetailId) return false;
            if (x.LogicalOperatorId != y.LogicalOperatorId) return false;
            if (x.MathematicalOperatorId != y.MathematicalOperatorId) return false;
            if (x.DisplayOrder != y.DisplayOrder) return false;
            // string.Compare without options compares case-sensitively under the current culture,
            // and two null strings compare as equal.
            if (string.Compare(x.Value, y.Value) != 0) return false;
            return string.Compare(x.Placeholder, y.Placeholder) == 0;
        }

        public int GetHashCode(Filter obj)
        {
            if (obj != null)
            {
                // Only group, filter type, mathematical operator, display order and Value go into
                // the hash, and each of them is also checked by Equals; filters that differ only
                // in the other fields share a hash. A null group hashes as -1 and a null Value as
                // -2.
                int hash = obj.FilterGroupId.HasValue ? obj.FilterGroupId.GetHashCode() : -1;
                hash = (hash * 16777619) ^ obj.FilterType.GetHashCode();
                hash = (hash * 16777619) ^ obj.MathematicalOperatorId.GetHashCode();
                hash = (hash * 16777619) ^ obj.DisplayOrder.GetHashCode();
                return (hash * 16777619) ^ (obj.Value != null ? obj.Value.GetHashCode() : -2);
            }
            return 0;
        }
    }
}
