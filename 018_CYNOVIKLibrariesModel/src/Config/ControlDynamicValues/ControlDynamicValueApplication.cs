using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.ControlDynamicValues
{   
    /// <summary>
    /// Is used in control files (Active Directory and CSV) when sending dynamic values to the server. 
    /// It defines a new generic dynamic value defining if it should create, update or delete new dynamic value applications.
    /// </summary>
    public class ControlDynamicValueApplication : Application
    {
        public ControlDynamicValueApplication() { }
        /// <summary>
        /// Copies the listed base fields one at a time. A field added to Application must be added
        /// here too, or it is dropped from the copy.
        /// </summary>
        public ControlDynamicValueApplication(Application application)
        {
            ApplicationId = application.ApplicationId;
            this.Name = application.Name;
            this.ArtifactRenaming = application.ArtifactRenaming;
            this.Description = application.Description;
            this.WebSite = application.WebSite;
            this.IsDeleted = application.IsDeleted;
            this.CreatedBy = application.CreatedBy;
            this.Created = application.Created;
            this.ChangedBy = application.ChangedBy;
            this.Changed = application.Changed;
            // Articles and MonitorAgent are shared by reference with the source application, not
            // cloned.
            this.Articles = application.Articles;
            this.MonitorAgent = application.MonitorAgent;
        }

        /// <summary>
        /// Names the operation to apply to the application; it is left null by both constructors.
        /// </summary>
        public string Action { get; set; }
        /// <summary>
        /// Starts null; the source application's data does not fill it.
        /// </summary>
        public List<Resource> Resources { get; set; }
    }
}
