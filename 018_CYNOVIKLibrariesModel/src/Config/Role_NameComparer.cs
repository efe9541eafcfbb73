/*
 * An IEqualityComparer for Role that looks only at Name.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Roles are equal when their names are, case-sensitively; ids are ignored.
    /// </summary>
    public class Role_NameComparer : IEqualityComparer<Role>
    {
        public bool Equals(Role x, Role y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            // Uses the current culture's string comparison. Two roles with null names are equal,
            // which matches GetHashCode giving both of them 0.
            return string.Compare(x.Name, y.Name) == 0;
        }

        public int GetHashCode(Role obj)
        {
            return obj == null || obj.Name == null ? 0 : obj.Name.GetHashCode();
        }
    }
}
