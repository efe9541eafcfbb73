/*
 * Three equality comparers for LogAgentSource: one by LogAgentSourceId, one by LogAgentValueId,
 * and one data comparer that adds LogAgentValueId and the status codes to the checks of its base
 * Standard_Data_Comparer. The data comparer's hash mixes the base hash, the value id and an
 * order-free hash of the codes, so sources it calls equal also get the same hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Model.Config.Comparers {
    public class LogAgentSource_Id_Comparer : IEqualityComparer<LogAgentSource> {

        public bool Equals(LogAgentSource x, LogAgentSource y) {
            if (Object.ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            if (x.LogAgentSourceId != y.LogAgentSourceId) return false;
            return true;
        }

        public int GetHashCode(LogAgentSource obj) {
            return obj.LogAgentSourceId.GetHashCode();
        }
    }

    public class LogAgentSource_Value_Comparer : IEqualityComparer<LogAgentSource> {
        public bool Equals(LogAgentSource x, LogAgentSource y) {
            if (Object.ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;

            if (x.LogAgentValueId != y.LogAgentValueId) return false;
            return true;
        }

        public int GetHashCode(LogAgentSource obj) {
            return obj.LogAgentValueId.GetHashCode();
        }
    }

    public class LogAgentSource_Data_Comparer : Standard_Data_Comparer, IEqualityComparer<LogAgentSource> {
        public bool Equals(LogAgentSource x, LogAgentSource y) {
            // Two nulls are equal; a single null is passed on to base.Equals.
            if (x == null && y == null) return true;
            if (!base.Equals(x, y)) return false;
            if (x.LogAgentValueId != y.LogAgentValueId) return false;
            LogStatusCode_Data_Comparer codes_comparer = new LogStatusCode_Data_Comparer();
            // The set difference is taken both ways, so the sources are equal only if neither side
            // has a code the other lacks; order and duplicates are ignored, e.g. codes {A, A, B}
            // and {B, A} match.
            var codesDiff1 = x.LogStatusCodes.Except(y.LogStatusCodes, codes_comparer);
            var codesDiff2 = y.LogStatusCodes.Except(x.LogStatusCodes, codes_comparer);
            if (codesDiff1.Count() > 0 || codesDiff2.Count() > 0) return false;
            return true;
        }

        public int GetHashCode(LogAgentSource obj) {
            if (obj != null) {
                int hash = base.GetHashCode(obj);
                // 16777619 is the 32-bit FNV prime; each part is folded in by multiplying the
                // running hash and XORing the part.
                hash = (hash * 16777619) ^ obj.LogAgentValueId.GetHashCode();
                LogStatusCode_Data_Comparer codesComparer = new LogStatusCode_Data_Comparer();
                // Distinct codes are combined with XOR, so order and duplicates do not change
                // the hash.
                int codesHash = 0;
                foreach (var code in obj.LogStatusCodes.Distinct(codesComparer)) {
                    codesHash ^= codesComparer.GetHashCode(code);
                }
                hash = (hash * 16777619) ^ codesHash;
                return hash;
            }
            return 0;
        }
    }
}
