using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// When an alarm of a monitor view is repeated.
    /// </summary>
    [Serializable]
    public class AlarmRecurrence
    {
        #region Public Properties

        /// <summary>
        /// How often the alarm repeats while a monitor view stays in each state; null means it does not repeat.
        /// </summary>
        public TimeInterval WarningTimeInterval { get; set; }

        public TimeInterval ErrorTimeInterval { get; set; }

        public TimeInterval UnavailableTimeInterval { get; set; }

        public TimeInterval ConnectionErrorTimeInterval { get; set; }

        /// <summary>
        /// When the alarm was last sent and for which status.
        /// </summary>
        public DateTime LastSent { get; set; }

        public MonitorStatusCode? LastSentStatusCode { get; set; }

        public bool TemporarilyDisableRecurrence { get; set; }

        #endregion
    }
}
