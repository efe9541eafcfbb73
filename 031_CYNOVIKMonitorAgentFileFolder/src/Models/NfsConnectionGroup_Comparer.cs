/*
 * Equality comparer for NfsConnectionGroup. Two groups match when host, group and user IDs,
 * version, encoding, the impersonation flag, domain user and password all agree. UseIdEnabled
 * takes part in neither Equals nor GetHashCode, so groups that differ only there count as equal.
 */
using VALRITO.Libraries.Common.Generic;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class NfsConnectionGroup_Comparer : IEqualityComparer<NfsConnectionGroup>
    {
        public virtual bool Equals(NfsConnectionGroup x, NfsConnectionGroup y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            // One null and one non-null argument are never equal; two nulls were already caught by
            // ReferenceEquals.
            if (x == null || y == null)
                return false;

            // Only the host comparison passes the extra true flag to Strings.Compare.
            if (!Strings.Compare(x.Host, y.Host, true))
            {
                return false;
            }
            if (x.GroupId != y.GroupId)
            {
                return false;
            }
            if (x.UserId != y.UserId)
            {
                return false;
            }
            if (x.Version != y.Version)
            {
                return false;
            }
            if (x.Encoding != y.Encoding)
            {
                return false;
            }
            if (x.ImpersonationEnabled != y.ImpersonationEnabled)
            {
                return false;
            }
            // DomainUser is handed to Strings.Compare here and assigned to a string in
            // GetHashCode, which needs an implicit conversion from DomainUser to string.
            if (!Strings.Compare(x.ImpersonationDomainUser, y.ImpersonationDomainUser))
            {
                return false;
            }
            if (!Strings.Compare(x.ImpersonationPassword, y.ImpersonationPassword))
            {
                return false;
            }
            return true;
        }


        public virtual int GetHashCode(NfsConnectionGroup obj)
        {
            if (obj != null)
            {
                // unchecked lets the multiply-and-XOR steps wrap on overflow instead of throwing.
                unchecked
                {
                    const int p = 16777619;
                    int hash = (int)2166136261;

                    hash = (hash * p) ^ (obj.Host == null ? -1 : obj.Host.GetHashCode());
                    hash = (hash * p) ^ obj.GroupId.GetHashCode();
                    hash = (hash * p) ^ obj.UserId.GetHashCode();
                    hash = (hash * p) ^ obj.Version.GetHashCode();
                    hash = (hash * p) ^ obj.Encoding.GetHashCode();
                    hash = (hash * p) ^ obj.ImpersonationEnabled.GetHashCode();

                    string objImpersonationDomainUser = obj.ImpersonationDomainUser;
                    string objImpersonationPassword = obj.ImpersonationPassword;

                    // A null domain user or password hashes like an empty string.
                    hash = (hash * p) ^ (objImpersonationDomainUser ?? "").GetHashCode();
                    hash = (hash * p) ^ (objImpersonationPassword ?? "").GetHashCode();

                    return hash;
                }
            }
            return 0;
        }
    }
}
