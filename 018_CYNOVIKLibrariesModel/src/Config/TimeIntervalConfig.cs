/*
 * Groups TimeInterval items under one configuration item, with a flag for detailed time search,
 * and reports TimeIntervalConfigId as its id.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The time intervals a view offers to search in.
    /// </summary>
    [Serializable]
    public class TimeIntervalConfig : StandardItem
    {
        #region Public Properties

        public int? TimeIntervalConfigId { get; set; }

        public bool AllowDetailedTimeSearch { get; set; }

        /// <summary>
        /// The order and any duplicates are kept as the list holds them; nothing here sorts or
        /// checks the list, and it may be null.
        /// </summary>
        public IList<TimeInterval> TimeIntervals { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return TimeIntervalConfigId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.TimeIntervalConfig;
        }

        #endregion
    }
}
