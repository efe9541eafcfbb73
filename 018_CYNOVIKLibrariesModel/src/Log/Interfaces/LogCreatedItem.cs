/*
 * Base for all log items: it holds creation audit data and a Timestamp byte array, and makes each
 * subclass supply its id and item type.
 */
using CYNOVIK.Libraries.Model.Log.Types;
using System;

namespace CYNOVIK.Libraries.Model.Log.Interfaces
{
    [Serializable]
    public abstract class LogCreatedItem : ILogCreatedItem, ILogItem
    {
        public string CreatedBy { get; set; }
        public System.DateTimeOffset Created { get; set; }
        public byte[] Timestamp { get; set; }

        public abstract Guid? GetItemId(); 
        public abstract LogItemTypes GetLogItemType();
    }
}
