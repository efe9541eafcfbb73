/*
 * Config item for one automatic healing action of a resource, holding its trigger status, attempt
 * counters, last attempt time, state and result message; as a ConfigActiveDeletedItem it is
 * identified by AutoHealingId and reports the AutoHealing item type.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// An action a resource runs by itself when it reaches a status, tried a limited number of times.
    /// </summary>
    [Serializable]
    public class AutoHealing : ConfigActiveDeletedItem
    {
        #region Public Properties

        public int? AutoHealingId { get; set; }

        public int? ResourceId { get; set; }

        public MonitorStatusCode StatusCode { get; set; }

        public Guid Action { get; set; }

        public string ActionDisplayName { get; set; }

        /// <summary>
        /// Attempts and UsedAttempts are independent ints; nothing in this class links UsedAttempts
        /// to Attempts or resets it.
        /// </summary>
        public int Attempts { get; set; }

        public int UsedAttempts { get; set; }

        public int TimeInterval { get; set; }

        public string Filter { get; set; }

        public DateTime? LastAttempt { get; set; }

        public AutoHealingState State { get; set; }

        public string ResultMessage { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return AutoHealingId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.AutoHealing;
        }

        #endregion
    }
}
