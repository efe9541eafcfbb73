using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    /// <summary>
    /// Defines a basic standard configuration item. It haves an IsDeleted and IsActive property.
    /// </summary>
    public abstract class StandardItem : ConfigActiveDeletedItem, IStandardItem
    {
        #region Public Properties

        /// <summary>
        /// Virtual so that subclasses can override Name.
        /// </summary>
        [Required]
        [StringLength(256)]
        public virtual string Name { get; set; }

        public string Description { get; set; }

        [StringLength(1024)]
        [Display(Name = "Web Site")]
        public string WebSite { get; set; }

        #endregion
    }
}
