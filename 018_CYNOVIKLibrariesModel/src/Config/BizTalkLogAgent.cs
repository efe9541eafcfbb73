using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The BizTalk settings of a log agent that copies events from BizTalk tracking.
    /// </summary>
    [Serializable]
    public class BizTalkLogAgent : StandardItem
    {
        #region Public Properties

        public int? BizTalkLogAgentId { get; set; }

        /// <summary>
        /// Polling intervals in seconds of the BizTalk log agent's work items.
        /// </summary>
        public int SyncEndPointsPollingInterval { get; set; }

        public int CopyTrackedEventsAndDataPollingInterval { get; set; }

        /// <summary>
        /// Whether syncing the endpoints turns tracking on for them in BizTalk.
        /// </summary>
        public bool SyncEndPointsTracking { get; set; }

        /// <summary>
        /// The most events and data rows copied in one batch.
        /// </summary>
        public int MaxNumberOfEvents { get; set; }

        public int MaxNumberOfDataRows { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return BizTalkLogAgentId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.BizTalkLogAgent;
        }

        #endregion
    }
}
