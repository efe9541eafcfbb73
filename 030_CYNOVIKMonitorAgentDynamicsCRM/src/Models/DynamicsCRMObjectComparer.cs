using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models
{
    /// <summary>
    /// Two entries are the same CRM instance when their organization Uri and user are the same.
    /// </summary>
    public class DynamicsCRMObjectComparer : IEqualityComparer<DynamicsCRMObject>
    {
        public bool Equals(DynamicsCRMObject x, DynamicsCRMObject y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return string.Equals(x.OrganizationUri, y.OrganizationUri, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Username, y.Username, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(DynamicsCRMObject obj)
        {
            return (obj.OrganizationUri ?? "").ToLowerInvariant().GetHashCode() ^ (obj.Username ?? "").ToLowerInvariant().GetHashCode();
        }
    }
}
