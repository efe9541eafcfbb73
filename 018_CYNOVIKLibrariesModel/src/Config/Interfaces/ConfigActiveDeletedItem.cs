using System.ComponentModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
	/// <summary>
	/// Defines the the fattest standard configuration item. It haves an IsDeleted and IsActive property.
	/// </summary>
	public abstract class ConfigActiveDeletedItem : ConfigDeletedItem, IConfigActiveDeletedItem
	{
        		
		/// <summary>
		/// DefaultValue(true) does not set the property. A new instance still starts with IsActive
		/// false until it is assigned.
		/// </summary>
		[DefaultValue(true)]
		public bool IsActive 
		{ 
			get;
			set;
		}
	}
}
