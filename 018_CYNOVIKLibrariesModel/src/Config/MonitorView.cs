using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A view on monitored resources, with the alarms that report its status changes.
    /// </summary>
    [Serializable]
    public class MonitorView : Interfaces.MessageView
    {
        #region Public Properties

        /// <summary>
        /// The id under this view's own name; it is the same value as MessageViewId.
        /// </summary>
        public int? MonitorViewId
        {
            get { return MessageViewId; }
            set { MessageViewId = value; }
        }

        public List<MonitorAgent> MonitorAgents { get; set; }

        public List<Category> Categories { get; set; }

        public List<Application> Applications { get; set; }

        public List<Resource> Resources { get; set; }

        public List<ResourceExcluded> ExcludedResources { get; set; }

        public List<Alarm> Alarms { get; set; }

        /// <summary>
        /// The worst status of the view's resources; null before it has been worked out.
        /// </summary>
        public MonitorStatusCode? StatusCode { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.MonitorViews;
        }

        public override int? GetItemId()
        {
            return MessageViewId;
        }

        #endregion
    }
}
