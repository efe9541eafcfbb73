/*
 * Compares LightUser instances by UserId alone, for use in set or Distinct operations.
 */
using System.Collections.Generic;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms
{
    public class LightUserComparer : IEqualityComparer<LightUser>
    {
        public bool Equals(LightUser sourceUser, LightUser destUser)
        {
            if (ReferenceEquals(sourceUser, destUser)) { return true; }
            // Two nulls were already matched by the reference check above; a single null never
            // equals a user.
            if (sourceUser == null || destUser == null) return false;

            return sourceUser.UserId == destUser.UserId;
        }

        public int GetHashCode(LightUser user)
        {
            // Matches Equals by hashing only UserId; requires a non-null user.
            return user.UserId.GetHashCode();
        } 
    }
}
