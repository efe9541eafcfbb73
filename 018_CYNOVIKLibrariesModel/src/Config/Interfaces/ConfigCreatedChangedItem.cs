/*
 * Serializable abstract base carrying created and changed audit names and times plus a byte-array
 * Timestamp, leaving each subclass to supply its nullable item id and its config item type.
 */
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
	/// <summary>
	/// Defines the base configuration item. It is serializeable.
	/// </summary>
    [Serializable]
    public abstract class ConfigCreatedChangedItem : IConfigCreatedChangedItem
	{
        public abstract int? GetItemId();

		public string CreatedBy {get; set;}
		public DateTime Created {get; set;}
		public string ChangedBy {get; set;}
		public DateTime Changed {get; set;}
		public byte[] Timestamp {get; set;}
        
        public abstract ConfigItemTypes GetConfigItemType();
    }
}
