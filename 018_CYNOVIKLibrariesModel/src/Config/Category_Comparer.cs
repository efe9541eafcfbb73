/*
 * Two equality comparers for Category. The first treats categories as the same when they share a
 * monitor agent id and a name ignoring case. The second treats them as the same when Name and
 * Description match exactly.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    public class CategoryNameMonitorAgentComparer : IEqualityComparer<Category>
    {
        public bool Equals(Category x, Category y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            // Categories under different agents never match, even when their names are identical.
            if (x.MonitorAgent.MonitorAgentId != y.MonitorAgent.MonitorAgentId)
            {
                return false;
            }

            // just compare the name. ignoring the case sensitivity
            return string.Compare(x.Name, y.Name, true) == 0;
        }

        /// <summary>
        /// Hashes only the name, using the same case-insensitive current-culture rule that Equals
        /// uses, so categories that compare equal share a hash.
        /// </summary>
        public int GetHashCode(Category obj)
        {
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.Name);
        }
    }

    public class CategoryDataComparer : IEqualityComparer<Category>
    {
        public bool Equals(Category x, Category y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            if (string.Compare(x.Name, y.Name) != 0)
            {
                return false;
            }

            if (string.Compare(x.Description, y.Description) != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Description is left out of the hash, so categories that differ only there share a bucket
        /// and Equals tells them apart.
        /// </summary>
        public int GetHashCode(Category obj)
        {
            return obj.Name.GetHashCode();
        }
    }
}
