/*
 * Compares sources by SourceId alone, so separate Source objects with the same id count as equal
 * and hash alike, whatever their other fields hold.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.Comparers {
    public class Source_Id_Comparer:IEqualityComparer<Source> {
        public bool Equals(Source x, Source y) {
            if (Object.ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            if (x.SourceId != y.SourceId) return false;
            return true;
        }

        public int GetHashCode(Source obj) {
            return obj.SourceId.GetHashCode();
        }
    }
}
