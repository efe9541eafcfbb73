using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{ 
	/// <summary>
	/// Defines the base configuration item that have an isdeleted property, which corresponds to the features that contains a recycle bin.
    /// It is serializeable.
	/// </summary>
    
    [Serializable]
	public abstract class ConfigDeletedItem : ConfigCreatedChangedItem, IConfigDeletedItem
	{
        /// <summary>
        /// Restated as abstract so every concrete recycle-bin item must still supply its own id.
        /// </summary>
        public abstract override int? GetItemId();

        /// <summary>
        /// DefaultValue only describes the default to serializers and designers; the property
        /// itself still starts as false because bool does.
        /// </summary>
        [global::System.ComponentModel.DefaultValue(false)]
		public bool IsDeleted 
		{ 
			get;
			set; 
		}
	}
}
