/*
 * Adds the log status, its type and the URL to the base class's standard data comparison, so two
 * codes with different ids but the same data compare equal.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    /// <summary>
    /// Compares log status codes by their standard data, status number, type and URL; ids are
    /// ignored.
    /// </summary>
    public class LogStatusCode_Data_Comparer : Standard_Data_Comparer, IEqualityComparer<LogStatusCode>
    {
        public bool Equals(LogStatusCode x, LogStatusCode y)
        {
            // Two nulls are equal; every other combination goes to base.Equals before this class's
            // own fields are read.
            if (x == null && y == null) return true;
            if (!base.Equals(x, y)) return false;
            if (x.LogStatus != y.LogStatus) return false;
            if (x.LogStatusCodeType != y.LogStatusCodeType) return false;
            return string.Compare(x.URL, y.URL) == 0;
        }

        public int GetHashCode(LogStatusCode obj)
        {
            if (obj != null)
            {
                int hash = base.GetHashCode(obj);
                hash = (hash * 16777619) ^ obj.LogStatus.GetHashCode();
                hash = (hash * 16777619) ^ obj.LogStatusCodeType.GetHashCode();
                // A null URL hashes as -1.
                return (hash * 16777619) ^ (obj.URL != null ? obj.URL.GetHashCode() : -1);
            }
            return 0;
        }
    }
}
