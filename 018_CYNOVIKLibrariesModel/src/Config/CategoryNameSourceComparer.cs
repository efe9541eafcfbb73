/*
 * Treats two categories as equal when they share a SourceId and their names match ignoring case in
 * the current culture.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config {
    public class CategoryNameSourceComparer:IEqualityComparer<Category> {
        public bool Equals(Category x, Category y) {
            if (Object.ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            if (x.Source.SourceId != y.Source.SourceId) return false;
            return String.Compare(x.Name, y.Name, true) == 0;
        }

        public int GetHashCode(Category obj) {
            // Only the name is hashed, with the same case-insensitive rule, so categories that are
            // equal here share a hash.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.Name);
        }
    }
}
