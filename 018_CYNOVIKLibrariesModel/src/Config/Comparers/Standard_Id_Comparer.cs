using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Log.Interfaces;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    /// <summary>
    /// Identity comparer for configuration items and log items: two items match when they are of the
    /// same item type and have the same id. Two items without an id are equal only as the same
    /// reference. As it compares both kinds, Except, Contains and Union called with it keep the
    /// caller's own item type, e.g. List&lt;Role&gt;.
    /// </summary>
    public class Standard_Id_Comparer : IEqualityComparer<IConfigItem>, IEqualityComparer<ILogItem>
    {
        public bool Equals(IConfigItem x, IConfigItem y)
        {
            if (Object.ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            if (x.GetConfigItemType() != y.GetConfigItemType()) return false;

            int? xId = x.GetItemId();
            return xId.HasValue && xId == y.GetItemId();
        }

        public int GetHashCode(IConfigItem obj)
        {
            if (obj == null) return 0;
            return obj.GetItemId().GetValueOrDefault(-1).GetHashCode() * 16777619 ^ obj.GetConfigItemType().GetHashCode();
        }

        public bool Equals(ILogItem x, ILogItem y)
        {
            if (Object.ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            if (x.GetLogItemType() != y.GetLogItemType()) return false;

            Guid? xId = x.GetItemId();
            return xId.HasValue && xId == y.GetItemId();
        }

        public int GetHashCode(ILogItem obj)
        {
            if (obj == null) return 0;
            return obj.GetItemId().GetValueOrDefault().GetHashCode() * 16777619 ^ obj.GetLogItemType().GetHashCode();
        }
    }
}
