/*
 * Extends Resource with live-monitor data: dynamic values, their counts, and untyped actions and
 * metrics. The copy constructor fills the inherited properties from an existing Resource, and the
 * added lists are then set separately.
 */
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v4.LiveMonitor
{
    public class LiveResource : Resource
    {
        /// <summary>
        /// Leaves every property at its default, including the four added lists, which stay null.
        /// </summary>
        public LiveResource() { }
        /// <summary>
        /// Copies each listed inherited property by assignment. A property later added to Resource
        /// must also be added here, or the copy leaves it at its default. A null resource throws
        /// NullReferenceException on the first access.
        /// </summary>
        public LiveResource(Resource resource)
        {
            ResourceId = resource.ResourceId;
            Name = resource.Name;
            ArtifactRenaming = resource.ArtifactRenaming;
            Description = resource.Description;
            ErrorCode = resource.ErrorCode;
            StatusCode = resource.StatusCode;
            LogText = resource.LogText;
            WebSite = resource.WebSite;
            IsDeleted = resource.IsDeleted;
            ExpectedOkStatusCode = resource.ExpectedOkStatusCode;
            ExpectedWarningStatusCode = resource.ExpectedWarningStatusCode;
            ExpectedErrorStatusCode = resource.ExpectedErrorStatusCode;
            ExpectedUnavailableStatusCode = resource.ExpectedUnavailableStatusCode;
            CreatedBy = resource.CreatedBy;
            Created = resource.Created;
            ChangedBy = resource.ChangedBy;
            Changed = resource.Changed;
            AutoHealings = resource.AutoHealings;
            ArticleCount = resource.ArticleCount;
            Articles = resource.Articles;
            MonitorAgent = resource.MonitorAgent;
            Category = resource.Category;
            Application = resource.Application;
        }

        //Visualization
        public List<LiveDynamicValuesCount> DynamicValuesCount { get; set; }
        public List<LiveDynamicValue> DynamicValues { get; set; }

        //Not stored in DB
        public List<object> Actions { get; set; }
        /// <summary>
        /// Typed as object, so their contents are not constrained here.
        /// </summary>
        public List<object> Metrics { get; set; }
    }

    /// <summary>
    /// Number of values held for one resource dynamic value id.
    /// </summary>
    public class LiveDynamicValuesCount
    {
        public int ResourceDynamicValueId { get; set; }
        public int TotalNumberOfValues { get; set; }
    }


}
