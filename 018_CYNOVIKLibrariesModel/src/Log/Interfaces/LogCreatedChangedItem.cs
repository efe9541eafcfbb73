/*
 * Adds the changer and change time to the created-only base, so subclasses satisfy both audit
 * interfaces.
 */
using CYNOVIK.Libraries.Model.Log.Types;
using System;

namespace CYNOVIK.Libraries.Model.Log.Interfaces
{
    [Serializable]
    public abstract class LogCreatedChangedItem : LogCreatedItem, ILogCreatedChangedItem
    {
        public string ChangedBy { get; set; }
        public System.DateTimeOffset Changed { get; set; }
    }
}
