/*
 * Equality comparer for User that matches name, description and mail address with a case-sensitive
 * string.Compare and treats role lists as sets of role names, with a hash built from the same
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Model.Config
{
    public class User_DataComparer : IEqualityComparer<User>
    {
        public bool Equals(User x, User y)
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

            if (string.Compare(x.MailAddress, y.MailAddress) != 0)
            {
                return false;
            }

            if ((y.Roles != null) && (x.Roles != null))
            {
                // Compare my roles only comparing role names.
                var role_NameComparer = new Role_NameComparer();
                // Takes set differences in both directions, so duplicates and order don't matter:
                // roles named A, A, B equal roles named B, A.
                var roles_not_inOlder = x.Roles.Except(y.Roles, role_NameComparer);
                var roles_not_inNew = y.Roles.Except(x.Roles, role_NameComparer);
                if ((roles_not_inOlder.Count() > 0) || (roles_not_inNew.Count() > 0))
                {
                    return false;
                }
            }
            else
            {
                // A null role list equals only another null list, so null against an empty list
                // counts as different.
                if ((x.Roles == null) && (y.Roles != null))
                {
                    return false;
                }
                if ((y.Roles == null) && (x.Roles != null))
                {
                    return false;
                }
            }

            return true;
        }

        public int GetHashCode(User obj)
        {
            // A null Description or MailAddress becomes an empty string, and Format writes a null
            // Name as empty too, so the three parts are simply concatenated. Null and empty role
            // lists both give a rolesHash of 0.
            string hashcode = string.Format("{0}{1}{2}", obj.Name, obj.Description ?? "", obj.MailAddress ?? "");
            int rolesHash = 0;
            if (obj.Roles != null)
            {
                // Distinct role names are combined by XOR, so neither the order nor repeats
                // change the hash.
                var role_NameComparer = new Role_NameComparer();
                foreach (var role in obj.Roles.Distinct(role_NameComparer))
                {
                    rolesHash ^= role_NameComparer.GetHashCode(role);
                }
            }

            return hashcode.GetHashCode() ^ rolesHash;
        }
    }
}
