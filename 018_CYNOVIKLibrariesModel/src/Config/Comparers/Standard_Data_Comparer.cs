using CYNOVIK.Libraries.Model.Config.Interfaces;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    /// <summary>
    /// Compares the standard data of two items: name, description, web site and the active flag,
    /// case-sensitively. Ids and audit fields are ignored. Item comparers add their own fields on
    /// top of this one.
    /// </summary>
    public class Standard_Data_Comparer : IEqualityComparer<IStandardItem>
    {
        public bool Equals(IStandardItem x, IStandardItem y)
        {
            if (Object.ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            if (string.Compare(x.Name, y.Name) != 0) return false;
            if (string.Compare(x.Description, y.Description) != 0) return false;
            if (string.Compare(x.WebSite, y.WebSite) != 0) return false;
            return x.IsActive == y.IsActive;
        }

        public int GetHashCode(IStandardItem obj)
        {
            if (obj == null) return 0;
            return (((obj.Name != null ? obj.Name.GetHashCode() : -1) * 16777619 ^ (obj.Description != null ? obj.Description.GetHashCode() : -2)) * 16777619 ^ (obj.WebSite != null ? obj.WebSite.GetHashCode() : -3)) * 16777619 ^ obj.IsActive.GetHashCode();
        }
    }
}
