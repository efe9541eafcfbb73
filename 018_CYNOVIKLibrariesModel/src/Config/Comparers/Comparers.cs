/*
 * Equality comparers for configuration entities. Most classes here are empty subclasses of
 * Standard_Id_Comparer and add nothing to it. The Permission and Stylesheet data comparers instead
 * compare field values, and each pairs Equals with a hash built from the same fields so matching
 * objects land in the same bucket.
 */
using CYNOVIK.Libraries.Model.Config.Permissions;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // DisplayField
    //
    public class DisplayField_Id_Comparer : Standard_Id_Comparer
    {
    }


    //
    // Permission
    //
    public class Permission_Id_Comparer : Standard_Id_Comparer
    {
    }

    public class Permission_Data_Comparer : IEqualityComparer<Permission>
    {
        /// <summary>
        /// Two nulls count as equal. Otherwise the permissions must agree on parent id, role id,
        /// object type, object id and the Permitted flag, and nullable ids are equal only when both
        /// are null or both hold the same value.
        /// </summary>
        public bool Equals(Permission x, Permission y)
        {
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            if (x.ParentPermissionId != y.ParentPermissionId)
            {
                return false;
            }

            if (x.RoleId != y.RoleId)
            {
                return false;
            }

            if (x.ObjectType != y.ObjectType)
            {
                return false;
            }

            if (x.ObjectId != y.ObjectId)
            {
                return false;
            }

            if (x.Permitted != y.Permitted)
            {
                return false;
            }

            return true;
        }

        public int GetHashCode(Permission obj)
        {
            if (obj != null)
            {
                // Combines the five fields in the order Equals checks them, multiplying by the
                // 32-bit FNV prime 16777619 before each XOR. A null parent id contributes -1, and
                // a null role or object id contributes -2.
                return ((((obj.ParentPermissionId.HasValue ? obj.ParentPermissionId.GetHashCode() : -1) * 16777619 ^ (obj.RoleId.HasValue ? obj.RoleId.GetHashCode() : -2)) * 16777619 ^ obj.ObjectType.GetHashCode()) * 16777619 ^ (obj.ObjectId.HasValue ? obj.ObjectId.GetHashCode() : -2)) * 16777619 ^ obj.Permitted.GetHashCode();
            }
            else
            {
                // Null hashes to 0, which matches Equals treating two nulls as equal.
                return 0;
            }
        }
    }


    //
    // Stylesheet
    //	
    public class Stylesheet_Id_Comparer : Standard_Id_Comparer
    {
    }

    public class Stylesheet_Data_Comparer : IEqualityComparer<Stylesheet>
    {
        /// <summary>
        /// Stylesheets are equal when Name, Description and Template match under a case-sensitive
        /// string.Compare and TemplateType is equal. Two null strings compare as equal.
        /// </summary>
        public bool Equals(Stylesheet x, Stylesheet y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null && y == null)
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

            if (string.Compare(x.Template, y.Template) != 0)
            {
                return false;
            }

            if (x.TemplateType != y.TemplateType)
            {
                return false;
            }

            return true;
        }

        public int GetHashCode(Stylesheet obj)
        {
            if (obj != null)
            {
                // Applies the same FNV-style mix over the four compared fields, using -1, -2 and
                // -3 for a null Name, Description or Template.
                return (((obj.Name != null ? obj.Name.GetHashCode() : -1) * 16777619 ^ (obj.Description != null ? obj.Description.GetHashCode() : -2)) * 16777619 ^ (obj.Template != null ? obj.Template.GetHashCode() : -3)) * 16777619 ^ obj.TemplateType.GetHashCode();
            }
            else
            {
                return 0;
            }
        }
    }


    //
    // User
    //
    public class User_Id_Comparer : Standard_Id_Comparer
    {
    }


    //
    // Role
    //
    public class Role_Id_Comparer : Standard_Id_Comparer
    {
    }


    
    //
    // ActiveDirectoryGroup
    //
    public class ActiveDirectoryGroup_Id_Comparer : Standard_Id_Comparer
    {
    }

    //
    // Alarm
    //
    public class Alarm_Id_Comparer : Standard_Id_Comparer
    {
    }

    //
    // SearchFieldLinks
    //
    public class SearchFieldLink_Id_Comparer : Standard_Id_Comparer
    {
    }
}
