/*
 * Holds a group that log agents fall into; it adds only its id to the standard item data and
 * reports LogAgentCategory as its item type.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A group of log agents.
    /// </summary>
    [Serializable]
    public class LogAgentCategory : StandardItem
    {
        #region Public Properties

        public int? LogAgentCategoryId { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            // Null until stored; an unset id never equals another id, not even another unset one.
            return LogAgentCategoryId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.LogAgentCategory;
        }

        #endregion
    }
}
