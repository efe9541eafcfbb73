using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    /// <summary>
    /// Compares the data of two custom values: their value text, case-insensitively when
    /// ignoreCase is set. Ids are ignored.
    /// </summary>
    public class CustomValue_Data_Comparer : IEqualityComparer<CustomValue>
    {
        private readonly bool ignoreCase;

        public CustomValue_Data_Comparer(bool ignoreCase)
        {
            this.ignoreCase = ignoreCase;
        }

        public bool Equals(CustomValue x, CustomValue y)
        {
            if (Object.ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return string.Compare(x.Value, y.Value, ignoreCase) == 0;
        }

        public int GetHashCode(CustomValue obj)
        {
            if (obj == null || obj.Value == null) return 0;
            return (ignoreCase ? obj.Value.ToLowerInvariant() : obj.Value).GetHashCode();
        }
    }
}
