using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Log.MonitorSearch
{
    public class SearchParameters
    {
        /// <summary>
        /// For <see cref="ArtifactTypes.WebClient"/>: Specify a guid to be able to perform the same search via a shareable url (bookmark).
        /// </summary>
        public Guid CorrelationId { get; set; }
        /// <summary>
        /// For <see cref="ArtifactTypes.WebClient"/>: Specify DateTime to search from.
        /// </summary>
        public DateTimeOffset From { get; set; }
        /// <summary>
        /// For <see cref="ArtifactTypes.WebClient"/>: Specify DateTime to search to.
        /// </summary>
        public DateTimeOffset To { get; set; }
        /// <summary>
        /// <para>For <see cref="ArtifactTypes.WebClient"/>: The user specifies the LogDatabases to include in the search.
        /// <para>For <see cref="ArtifactTypes.WebAPI"/>: The Id is translated to the corresponding LogDatabaseId and will old value if is specified.</para>
        /// </para>
        /// </summary>
        public List<LogDatabase> LogDatabases { get; set; }
        /// <summary>
        /// Instances of this class represents values from stored alarm records
        /// </summary>
        public List<SearchResources> Resources { get; set; }
        /// <summary>
        /// Instances of this class represents values of the configuration FilterCriteriaRows. The user specifies these.
        /// </summary>
        public List<FilterGroup> FilterGroups { get; set; }
        /// <summary>
        /// Instances of this class represents one or more properties with those FilterGroups to group on.
        /// </summary>
        public List<SearchGroupBy> GroupBy { get; set; }
        /// <summary>
        /// Instances of this class represents properties to sort the grouping on, can only contain a subset of the properties defined in GroupBy
        /// </summary>
        public List<SearchOrderBy> OrderBy { get; set; }
        /// <summary>
        /// Page number
        /// </summary>
        public int Page { get; set; }
        /// <summary>
        /// Number of items to return
        /// </summary>
        public int NumberOfItems { get; set; }
    }
}
