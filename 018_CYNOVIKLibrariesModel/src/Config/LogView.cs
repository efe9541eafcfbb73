using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A view on logged events: what a user may search, see and do with the messages.
    /// </summary>
    [Serializable]
    public class LogView : Interfaces.MessageView
    {
        #region Public Properties

        /// <summary>
        /// The id under this view's own name; it is the same value as MessageViewId.
        /// </summary>
        public int? LogViewId
        {
            get { return MessageViewId; }
            set { MessageViewId = value; }
        }

        public bool ShowContracts { get; set; }

        public bool ShowLogAgents { get; set; }

        public bool SearchByProcessingStateAllowed { get; set; }

        public bool SearchByLocalInterchangeIdAllowed { get; set; }

        public bool DisplaySearchFieldsCollapsed { get; set; }

        public bool GroupByLazyLoading { get; set; }

        public bool LockGroupByFields { get; set; }

        public bool GroupDisplayCollapsed { get; set; }

        public bool GroupDisplaySummary { get; set; }

        public bool ShowLogText { get; set; }

        public bool ShowIntegrations { get; set; }

        public bool ShowSystems { get; set; }

        public bool ShowEndPoints { get; set; }

        public bool ShowSeqNo { get; set; }

        public bool ShowServices { get; set; }

        public bool ShowMessageTypes { get; set; }

        public bool ShowSearchFields { get; set; }

        public bool ShowRestrictedSearchFields { get; set; }

        public bool SearchByLogStatusAllowed { get; set; }

        public bool AutoStartSearch { get; set; }

        /// <summary>
        /// A system view is shown to every user and skips the check of the search data.
        /// </summary>
        public bool IsSystemProperty { get; set; }

        public TimeIntervalConfig TimeIntervalConfig { get; set; }

        public List<Service> Services { get; set; }

        public List<Config.System> Systems { get; set; }

        public List<EndPoint> EndPoints { get; set; }

        public List<MessageType> MessageTypes { get; set; }

        public List<LogAgent> LogAgents { get; set; }

        /// <summary>
        /// Filter groups the user can search with, and filter groups that always restrict the view.
        /// </summary>
        public List<FilterGroup> SearchFields { get; set; }

        public List<FilterGroup> Restrictions { get; set; }

        public List<DisplayField> AvailableDisplayFields { get; set; }

        public List<DisplayField> GroupByFields { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.InboundMessageView;
        }

        public override int? GetItemId()
        {
            return MessageViewId;
        }

        #endregion
    }
}
