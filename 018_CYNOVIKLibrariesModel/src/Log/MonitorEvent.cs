using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Log
{
    /// <summary>
    /// A status change of a resource, stored in the log database.
    /// </summary>
    [Serializable]
    public class MonitorEvent
    {
        #region Public Properties

        public Guid MonitorEventId { get; set; }

        public Resource Resource { get; set; }

        public DateTimeOffset LogDateTime { get; set; }

        public MonitorStatusCode StatusCode { get; set; }

        /// <summary>
        /// Set only when the expected status differs from StatusCode.
        /// </summary>
        public MonitorStatusCode? ExpectedStatusCode { get; set; }

        public int ErrorCode { get; set; }

        public string LogText { get; set; }

        #endregion
    }
}
