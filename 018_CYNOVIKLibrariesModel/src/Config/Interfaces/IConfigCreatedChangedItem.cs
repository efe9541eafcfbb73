/*
 * Adds who created and who last changed a config item, the time of each, and a byte-array
 * timestamp, on top of the item's type and id.
 */
using CYNOVIK.Libraries.Model.Config.Types;
using System;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    public interface IConfigCreatedChangedItem : IConfigItem
    {
        string CreatedBy { get; set; }
        DateTime Created { get; set; }

        string ChangedBy { get; set; }
        DateTime Changed { get; set; }
        byte[] Timestamp { get; set; }
    }
}
