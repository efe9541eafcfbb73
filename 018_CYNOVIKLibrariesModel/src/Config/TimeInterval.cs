/*
 * Configuration item that gives a span as Quantity times Unit, with TimeIntervalId as its id.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A span of time, such as 15 minutes.
    /// </summary>
    [Serializable]
    public class TimeInterval : StandardItem
    {
        #region Public Properties

        public int? TimeIntervalId { get; set; }

        /// <summary>
        /// A plain int with no range check, so 0 or a negative count is kept as given; the length
        /// of the span comes only from combining it with Unit.
        /// </summary>
        public int Quantity { get; set; }

        public TimeUnit Unit { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return TimeIntervalId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.TimeInterval;
        }

        #endregion
    }
}
