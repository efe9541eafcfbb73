using System;

namespace CYNOVIK.Libraries.Model.Config.ControlDynamicValues
{
    /// <summary>
    /// Is used in control files (Active Directory and CSV) when sending dynamic values to the server. 
    /// It defines a new generic dynamic value defining if it should create, update or delete new dynamic value resources.
    /// </summary>
    public class ControlDynamicValueResource : Resource
    {
        public ControlDynamicValueResource() { }
        /// <summary>
        /// Copies the listed base fields one at a time. A field added to Resource must be added
        /// here too, or it is dropped from the copy.
        /// </summary>
        public ControlDynamicValueResource(Resource resource)
        {
            ResourceId = resource.ResourceId;
            this.Name = resource.Name;
            this.ArtifactRenaming = resource.ArtifactRenaming;
            this.Description = resource.Description;
            this.ErrorCode = resource.ErrorCode;
            this.StatusCode = resource.StatusCode;
            this.LogText = resource.LogText;
            this.WebSite = resource.WebSite;
            this.IsDeleted = resource.IsDeleted;
            this.ExpectedOkStatusCode = resource.ExpectedOkStatusCode;
            this.ExpectedWarningStatusCode = resource.ExpectedWarningStatusCode;
            this.ExpectedErrorStatusCode = resource.ExpectedErrorStatusCode;
            this.ExpectedUnavailableStatusCode = resource.ExpectedUnavailableStatusCode;
            this.CreatedBy = resource.CreatedBy;
            this.Created = resource.Created;
            this.ChangedBy = resource.ChangedBy;
            this.Changed = resource.Changed;
            // AutoHealings, Articles and the parent references below are shared with the source
            // resource, not cloned.
            this.AutoHealings = resource.AutoHealings;
            this.ArticleCount = resource.ArticleCount;
            this.Articles = resource.Articles;

            // Keeps the parent links so the copy still points at the same agent, category and
            // application as the source.
            this.MonitorAgent = resource.MonitorAgent;
            this.Category = resource.Category;
            this.Application = resource.Application;
        }

        /// <summary>
        /// Names the operation to apply to the resource; it is left null by both constructors.
        /// </summary>
        public string Action { get; set; }
    }
}
