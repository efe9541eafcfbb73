using CYNOVIK.Libraries.Model.Config.Interfaces;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    /// <summary>
    /// Two items are the same when their names are equal, ignoring case: the name is what keeps
    /// them unique.
    /// </summary>
    public class Standard_UniqueName_Comparer : IEqualityComparer<IStandardItem>
    {
        public bool Equals(IStandardItem x, IStandardItem y)
        {
            if (Object.ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return string.Compare(x.Name, y.Name, true) == 0;
        }

        public int GetHashCode(IStandardItem obj)
        {
            if (obj == null || obj.Name == null) return 0;
            return obj.Name.ToLowerInvariant().GetHashCode();
        }
    }
}
