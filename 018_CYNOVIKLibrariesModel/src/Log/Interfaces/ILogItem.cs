using CYNOVIK.Libraries.Model.Log.Types;
using System;

namespace CYNOVIK.Libraries.Model.Log.Interfaces
{
    /// <summary>
    /// The log database counterpart of IConfigItem: written as methods so serializers skip them.
    /// </summary>
    public interface ILogItem
    {
        LogItemTypes GetLogItemType();
        Guid? GetItemId();
    }
}
