using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{ 
	/// <summary>
	/// Defines the basic standard configuration item without the IsDeleted and IsActive property. No recycle bin.
	/// </summary>
	public abstract class StandardNoneIsDeletedItem : ConfigCreatedChangedItem, IStandardNoneIsDeletedItem
	{		
		/// <summary>
		/// Name is required and limited to 256 characters by data annotations; the limits are
		/// enforced only where validation runs.
		/// </summary>
		[Required]
        [StringLength(256)]
		public string Name 
		{ 
			get; 
			set; 
		}
		
		public string Description 
		{ 
			get;
			set; 
		}
		
		[StringLength(1024)]
        [Display(Name = "Web Site")]
		public string WebSite 
		{ 
			get;
			set; 
		}	
	}
}
