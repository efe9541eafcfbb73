/*
 * Equality comparer that treats two FtpConnectionGroup objects as equal when host, port,
 * encryption mode, data connection mode, username and password all agree. This makes it usable as
 * a key comparer for dictionaries, sets or grouping.
 */
using VALRITO.Libraries.Common.Generic;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class FtpConnectionGroup_Comparer : IEqualityComparer<FtpConnectionGroup>
    {
        public virtual bool Equals(FtpConnectionGroup x, FtpConnectionGroup y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }

            // Host is the only string compared with the extra true flag to Strings.Compare;
            // username and password use the two-argument form.
            if (!Strings.Compare(x.Host, y.Host, true))
            {
                return false;
            }
            if (x.Port != y.Port)
            {
                return false;
            }
            if (x.EncryptionMode != y.EncryptionMode)
            {
                return false;
            }
            if (x.ConnectionMode != y.ConnectionMode)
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

        public virtual int GetHashCode(FtpConnectionGroup obj)
        {
            if (obj != null)
            {
                // unchecked lets the multiplications wrap on overflow and allows the out-of-range
                // constant to be cast to int.
                unchecked
                {
                    const int p = 16777619;
                    int hash = (int)2166136261;

                    hash = (hash * p) ^ (obj.Host == null ? -1 : obj.Host.GetHashCode());
                    hash = (hash * p) ^ obj.Port.GetHashCode();
                    hash = (hash * p) ^ obj.EncryptionMode.GetHashCode();
                    hash = (hash * p) ^ obj.ConnectionMode.GetHashCode();

                    // Null credentials hash like empty strings, so a null username and an empty
                    // one give the same hash code.
                    var objUsername = obj.Username ?? "";
                    var objPassword = obj.Password ?? "";

                    hash = (hash * p) ^ objUsername.GetHashCode();
                    hash = (hash * p) ^ objPassword.GetHashCode();

                    return hash;
                }
            }
            return 0;
        }
    }
}
