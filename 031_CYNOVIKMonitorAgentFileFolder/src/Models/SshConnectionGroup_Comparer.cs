/*
 * Equality comparer for SshConnectionGroup using host, port, username and password. It uses the
 * same checks and hash mixing as SshLocationConfiguration_KeepLogin_Comparer, so a group and its
 * source location compare on the same fields.
 */
using VALRITO.Libraries.Common.Generic;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class SshConnectionGroup_Comparer : IEqualityComparer<SshConnectionGroup>
    {
        public virtual bool Equals(SshConnectionGroup x, SshConnectionGroup y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            // After ReferenceEquals, only one side can be null here, and that pair is unequal.
            if (x == null || y == null)
            {
                return false;
            }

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

        public virtual int GetHashCode(SshConnectionGroup obj)
        {
            if (obj != null)
            {
                unchecked
                {
                    const int p = 16777619;
                    int hash = (int)2166136261;
                    hash = (hash * p) ^ (obj.Host == null ? -1 : obj.Host.GetHashCode());
                    hash = (hash * p) ^ obj.Port.GetHashCode();
                    // A null host, username or password mixes in a fixed marker (-1, -2 or -3)
                    // rather than a string hash.
                    hash = (hash * p) ^ (obj.Username == null ? -2 : obj.Username.GetHashCode());
                    hash = (hash * p) ^ (obj.Password == null ? -3 : obj.Password.GetHashCode());
                    

                    return hash;
                }
            }
            // A null group hashes to 0.
            return 0;
        }
    }
}
