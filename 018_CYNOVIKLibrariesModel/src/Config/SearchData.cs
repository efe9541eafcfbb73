using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Log;
using Newtonsoft.Json;
using System.Linq;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// What a message view search looks for, and its paging over the log databases.
    /// </summary>
    [Serializable]
    public class SearchData
    {
        #region Public Properties

        public DateTime FromDate { get; set; }

        public DateTime ToDate { get; set; }

        /// <summary>
        /// When set and SearchByDate is false, FromDate and ToDate are taken from this interval back from now.
        /// </summary>
        public TimeInterval TimeInterval { get; set; }

        public bool SearchByDate { get; set; }

        public List<Integration> Integrations { get; set; }

        public List<Service> Services { get; set; }

        public List<TransportContract> TransportContracts { get; set; }

        public List<Config.System> Systems { get; set; }

        public List<MessageType> MessageTypes { get; set; }

        public List<EndPoint> EndPoints { get; set; }

        public List<LogAgent> LogAgents { get; set; }

        public List<Direction> Directions { get; set; }

        /// <summary>
        /// Compared with LogStatusCodeOperator (=, <>, <, >, <= or >=).
        /// </summary>
        public long? LogStatusCodeId { get; set; }

        public string LogStatusCodeOperator { get; set; }

        public string LogText { get; set; }

        public int? SequenceNo { get; set; }

        public ProcessingState? ProcessingState { get; set; }

        public List<SearchField> SearchFields { get; set; }

        public List<SearchField> SearchFieldsToDisplay { get; set; }

        /// <summary>
        /// SQL fragments of the search field filters.
        /// </summary>
        public string FilterJoinPart { get; set; }

        public string FilterWherePart { get; set; }

        /// <summary>
        /// The search fields the result is grouped on.
        /// </summary>
        public List<SearchField> GroupBySearchFields { get; set; }

        public string OrderBy { get; set; }

        /// <summary>
        /// Paging within one log database: Page and NumberOfItems are moved per database, PageTotal and
        /// NumberOfItemsTotalToCollect keep the page asked for, NumberOfItemsOffset shifts the local pages.
        /// </summary>
        public long Page { get; set; }

        public long NumberOfItems { get; set; }

        public long NumberOfItemsOffset { get; set; }

        public long PageTotal { get; set; }

        public long NumberOfItemsTotalToCollect { get; set; }

        /// <summary>
        /// How many matches come before the page asked for, e.g. 40 for page 3 of 20.
        /// </summary>
        [JsonIgnore]
        public long NumberOfItemsStart
        {
            get { return (PageTotal - 1) * NumberOfItemsTotalToCollect; }
        }

        /// <summary>
        /// The ORDER BY terms that keep the groups together, e.g. [GSFV5].[Value]; empty when not grouped.
        /// </summary>
        [JsonIgnore]
        public string GroupingByPart
        {
            get { return string.Join(",", Grouped().Select(id => string.Format("[GSFV{0}].[Value]", id))); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Joins the values of each grouped search field from the log database on the server.
        /// </summary>
        public string GroupingJoinPart(string serverName, string databaseName)
        {
            return string.Concat(Grouped().Select(id => string.Format(" LEFT JOIN [{0}].[{1}].[dbo].[SearchFieldValues] AS [GSFV{2}] WITH (NOLOCK) ON [GSFV{2}].[SearchFieldId]={2} AND [GSFV{2}].[EventId]=E.[EventId]", serverName, databaseName, id)));
        }

        /// <summary>
        /// Leaves out the events without a value for a grouped search field.
        /// </summary>
        public string GroupingWherePart()
        {
            return string.Concat(Grouped().Select(id => string.Format(" AND [GSFV{0}].[Value] IS NOT NULL", id)));
        }

        private IEnumerable<int> Grouped()
        {
            return (GroupBySearchFields ?? new List<SearchField>()).Where(sf => sf.SearchFieldId.HasValue).Select(sf => sf.SearchFieldId.Value);
        }

        #endregion
    }
}
