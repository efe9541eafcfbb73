using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.BizTalkLogAgent
{
    /// <summary>
    /// The result of one copy of BizTalk tracked events, and where the next copy starts.
    /// </summary>
    [Serializable]
    public class DTACopyTrackedEvents
    {
        #region Public Properties

        public int InsertedEvents { get; set; }

        /// <summary>
        /// The position the next copy continues after.
        /// </summary>
        public long? LastServiceInstanceSequenceNo { get; set; }

        public DateTime? LastCreated { get; set; }

        #endregion
    }
}
