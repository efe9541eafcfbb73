using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.BizTalkLogAgent
{
    /// <summary>
    /// The result of one copy of BizTalk tracked message data, and where the next copy starts.
    /// </summary>
    [Serializable]
    public class DTACopyTrackedData
    {
        #region Public Properties

        public int InsertedRows { get; set; }

        /// <summary>
        /// The newest insertion time copied; the next copy continues after it.
        /// </summary>
        public DateTime? LastLogDateTime { get; set; }

        #endregion
    }
}
