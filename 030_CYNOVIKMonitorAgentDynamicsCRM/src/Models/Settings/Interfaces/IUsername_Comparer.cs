using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings.Interfaces
{
    /// <summary>
    /// Users are the same when their user names are, ignoring case.
    /// </summary>
    public class IUsername_Comparer : IEqualityComparer<IUsername>
    {
        public bool Equals(IUsername x, IUsername y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return string.Equals(x.Username, y.Username, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(IUsername obj)
        {
            return (obj.Username ?? "").ToLowerInvariant().GetHashCode();
        }
    }
}
