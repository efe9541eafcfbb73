/*
 * Builds on the base class comparison and hash, adding SearchFieldId and Order to both, so Equals
 * and GetHashCode look at the same extra fields.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    /// <summary>
    /// Compares search field links by their standard data, search field and order; ids are ignored.
    /// </summary>
    public class SearchFieldLink_Data_Comparer : Standard_Data_Comparer, IEqualityComparer<SearchFieldLink>
    {
        public bool Equals(SearchFieldLink x, SearchFieldLink y)
        {
            if (x == null && y == null) return true;
            if (!base.Equals(x, y)) return false;
            if (x.SearchFieldId != y.SearchFieldId) return false;
            return x.Order == y.Order;
        }

        public int GetHashCode(SearchFieldLink obj)
        {
            if (obj != null)
            {
                // Starts from the base hash and multiplies by a fixed prime before each XOR of an
                // own field; a null link hashes to 0.
                int hash = base.GetHashCode(obj);
                hash = (hash * 16777619) ^ obj.SearchFieldId.GetHashCode();
                return (hash * 16777619) ^ obj.Order.GetHashCode();
            }
            return 0;
        }
    }
}
