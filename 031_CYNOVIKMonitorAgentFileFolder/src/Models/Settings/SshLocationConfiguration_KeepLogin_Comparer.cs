/*
 * Compares SSH location settings by login only: host, port, username and password. Filter and
 * other inherited settings are ignored, so locations with the same login count as equal.
 */
using VALRITO.Libraries.Common.Generic;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.Settings
{
    public class SshLocationConfiguration_KeepLogin_Comparer : IEqualityComparer<SshLocationConfiguration>
    {
        public virtual bool Equals(SshLocationConfiguration x, SshLocationConfiguration y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }

            // Only Host is compared with the extra true flag to Strings.Compare.
            if (!Strings.Compare(x.Host, y.Host, true))
            {
                return false;
            }
            if (x.Port != y.Port)
            {
                return false;
            }
           
            if (!Strings.Compare(x.Username, y.Username))
            {
                return false;
            }
            if (!Strings.Compare(x.Password, y.Password))
            {
                return false;
            }
            return true;

        }

        public virtual int GetHashCode(SshLocationConfiguration obj)
        {
            if (obj != null)
            {
                unchecked
                {
                    // Mixes each field in turn by multiplying and XORing; unchecked lets the
                    // arithmetic wrap.
                    const int p = 16777619;
                    int hash = (int)2166136261;
                    hash = (hash * p) ^ (obj.Host == null ? -1 : obj.Host.GetHashCode());
                    hash = (hash * p) ^ obj.Port.GetHashCode();
                    // A null username or password mixes in its own marker, -2 or -3, instead of a
                    // string hash, just as a null host uses -1.
                    hash = (hash * p) ^ (obj.Username == null ? -2 : obj.Username.GetHashCode());
                    hash = (hash * p) ^ (obj.Password == null ? -3 : obj.Password.GetHashCode());

                    return hash;
                }
            }
            return 0;
        }
    }
}
