using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Log.NotificationSearch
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
        /// <para>For <see cref="ArtifactTypes.WebClient"/> and <see cref="ArtifactTypes.WebAPI"/>: The user specifies the <see cref="Alarm"/>s to include in the search.</para>
        /// </summary>
        public List<Alarm> Alarms { get; set; }
        /// <summary>
        /// <para>For <see cref="ArtifactTypes.WebClient"/> and <see cref="ArtifactTypes.WebAPI"/>: The user specifies the <see cref="MonitorView"/>s to include in the search.</para>
        /// </summary>
        public List<MonitorView> MonitorViews { get; set; }
        /// <summary>
        /// Instances of this class represents one or more properties with alarms and monitor views to group on.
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
