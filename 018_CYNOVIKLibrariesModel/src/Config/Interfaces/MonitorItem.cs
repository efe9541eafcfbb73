/*
 * Abstract base for monitored items, adding a required Name and an optional description, web site
 * and artifact renaming to the deleted-item base. GetItemId finds the id by exact runtime type and
 * casts this to the class that holds it, so one method serves resources, categories, applications
 * and monitor agents.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    /// <summary>
    /// Defines an interface for all configuration items that can be monitored
    /// </summary>
    public abstract class MonitorItem : ConfigDeletedItem, IMonitorItem
    {
        #region Public Properties

        [Required]
        [StringLength(256)]
        public virtual string Name { get; set; }

        public string Description { get; set; }

        [StringLength(1024)]
        [Display(Name = "Web Site")]
        public string WebSite { get; set; }

        [StringLength(255)]
        [Display(Name = "Artifact Renaming")]
        public string ArtifactRenaming { get; set; }

        #endregion

        /// <summary>
        /// Gets the item identifier.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.NotImplementedException"></exception>
        public override int? GetItemId()
        {
            Type type = GetType();
            // Compares exact types, not inheritance, so a subclass not listed here falls through
            // to the NotImplementedException.
            if (type == typeof(Resource) || type == typeof(ResourceExcluded) || type == typeof(Api.v4.LiveMonitor.LiveResource) || type == typeof(ControlDynamicValues.ControlDynamicValueResource))
            {
                return ((Resource)this).ResourceId;
            }
            else if (type == typeof(Category) || type == typeof(ControlDynamicValues.ControlDynamicValueCategory))
            {
                return ((Category)this).CategoryId;
            }
            else if (type == typeof(Application) || type == typeof(ControlDynamicValues.ControlDynamicValueApplication))
            {
                return ((Application)this).ApplicationId;
            }
            else if (type == typeof(MonitorAgent))
            {
                // MonitorAgent has no override of its own and gets its id through this branch.
                return ((MonitorAgent)this).MonitorAgentId;
            }
            else
            {
                throw new NotImplementedException(string.Format("Could not find any implementation for monitor type ({0})!! In public abstract class IM.Libraries.Model.Config.Interfaces.MonitorItem", GetType()));
            }
        }
    }
}
