using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Types;

namespace CYNOVIK.Libraries.Model.Config.ControlDynamicValues
{
    /// <summary>
    /// Is used in control files (Active Directory and CSV) when sending dynamic values to the server. 
    /// It defines a new generic dynamic value defining if it should create, update or delete new dynamic value categories.
    /// </summary>
    public class ControlDynamicValueCategory : Category
    {
        public ControlDynamicValueCategory() { }
        /// <summary>
        /// Copies the listed base fields one at a time. A field added to Category must be added
        /// here too, or it is dropped from the copy.
        /// </summary>
        public ControlDynamicValueCategory(Category category)
        {
            CategoryId = category.CategoryId;
            this.Name = category.Name;
            this.ArtifactRenaming = category.ArtifactRenaming;
            this.Description = category.Description;
            this.WebSite = category.WebSite;
            this.IsDeleted = category.IsDeleted;
            this.CreatedBy = category.CreatedBy;
            this.Created = category.Created;
            this.ChangedBy = category.ChangedBy;
            this.Changed = category.Changed;
            // Articles and MonitorAgent are shared by reference with the source category, not
            // cloned.
            this.Articles = category.Articles;
            this.MonitorAgent = category.MonitorAgent;
        }

        /// <summary>
        /// Names the operation to apply to the category; it is left null by both constructors.
        /// </summary>
        public string Action { get; set; }
        /// <summary>
        /// Starts null; the source category's data does not fill it.
        /// </summary>
        public List<Resource> Resources { get; set; }
    }
}
