using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Log.Search
{
    public class SearchParameters
    {
        /// <summary>
        /// For <see cref="WebClient"/>: Specify a guid to be able to perform the same search via a shareable url (bookmark).
        /// </summary>
        public Guid CorrelationId { get; set; }
        /// <summary>
        /// For <see cref="WebClient"/>: Specify DateTime to search from.
        /// </summary>
        public DateTimeOffset From { get; set; }
        /// <summary>
        /// For <see cref="WebClient"/>: Specify DateTime to search to.
        /// </summary>
        public DateTimeOffset To { get; set; }
        /// <summary>
        /// <para>For <see cref="WebClient"/>: The user specifies the LogDatabases to include in the search.
        /// <para>For <see cref="WebAPI"/>: The Id is translated to the corresponding LogDatabaseId and will old value if is specified.</para>
        /// </para>
        /// </summary>
        public List<LogDatabase> LogDatabases { get; set; }
        /// <summary>
        /// <para>For <see cref="WebClient"/> and <see cref="ArtifactTypes.WebAPI"/>: The user specifies the <see cref="TransportContract"/>s to include in the search.</para>
        /// </summary>
        public List<TransportContract> TransportContracts { get; set; }
        /// <summary>
        /// <para>For <see cref="WebClient"/> and <see cref="ArtifactTypes.WebAPI"/>: The user specifies the <see cref="MessageType"/>s to include in the search.</para>
        /// </summary>
        public List<MessageType> MessageTypes { get; set; }
        /// <summary>
        /// <para>For <see cref="WebClient"/> and <see cref="ArtifactTypes.WebAPI"/>: The user specifies the <see cref="EndPoint"/>s to include in the search.</para>
        /// </summary>
        public List<EndPoint> EndPoints { get; set; }
        /// <summary>
        /// <para>For <see cref="WebClient"/>: The user specifies the <see cref="LogAgent"/>s to include in the search.</para>
        /// <para>For <see cref="ArtifactTypes.WebAPI"/>: Not possible to specify</para>
        /// </summary>
        public List<LogAgent> LogAgents { get; set; }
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
        /// Specifies which EventCommentsTypes to display 
        /// </summary>
        public List<EventComment> EventCommentsToDisplay { get; set; }
        /// <summary>
        /// Specifies how many EventComments should be fetched per Event
        /// </summary>
        public int? NumberOfEventComments { get; set; }
        /// <summary>
        /// List of SearchFieldValues selected in GUI
        /// Only the SearchFieldValueId and SearchFieldId should be populated
        /// </summary>
        public List<SearchField> SearchFieldsToDisplay { get; set; }
        /// <summary>
        /// Specifies how many SearchFieldValues should be fetched per Event
        /// </summary>
        public int? NumberOfSearchFieldValues { get; set; }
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
