/*
 * Holds the settings of a general message view. These are flags for which columns and actions it
 * shows or allows, a default grouping field, time interval settings, and the services, systems,
 * end points, message types, log agent sources and search fields it covers. The two overrides tag
 * it as a MessageView item and take its id from MessageViewId, a member inherited from the
 * Interfaces.MessageView base.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A message view in its first, general form; LogView and MonitorView are the views in use.
    /// </summary>
    [Serializable]
    public class MessageView : Interfaces.MessageView
    {
        #region Public Properties

        public bool ShowLogAgentSources { get; set; }

        public bool ResendAllowed { get; set; }

        public bool RepairAllowed { get; set; }

        public bool ViewMessageRawAllowed { get; set; }

        public SearchField GroupOnDefaultSearchField { get; set; }

        public bool LockGroupOnDefaultSearchField { get; set; }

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

        /// <summary>
        /// None of these lists has an initializer, so each one is null until it is filled in.
        /// </summary>
        public List<Service> Services { get; set; }

        public List<Config.System> Systems { get; set; }

        public List<EndPoint> EndPoints { get; set; }

        public List<MessageType> MessageTypes { get; set; }

        public List<LogAgentSource> LogAgentSources { get; set; }

        public List<SearchField> SearchFields { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.MessageView;
        }

        /// <summary>
        /// Returns the inherited MessageViewId because this class declares no id of its own;
        /// MonitorView reads the same member.
        /// </summary>
        public override int? GetItemId()
        {
            return MessageViewId;
        }

        #endregion
    }
}
