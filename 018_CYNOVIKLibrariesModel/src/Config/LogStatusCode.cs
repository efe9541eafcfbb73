/*
 * Ties a log status number to a kind of status code and a URL, on top of the standard item data,
 * and reports LogStatusCode as its item type.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The meaning of a log status number sent by a log agent.
    /// </summary>
    [Serializable]
    public class LogStatusCode : StandardItem
    {
        #region Public Properties

        public int? LogStatusCodeId { get; set; }

        /// <summary>
        /// A long, so the status can hold numbers beyond the int range; null leaves the number
        /// unset.
        /// </summary>
        public long? LogStatus { get; set; }

        public LogStatusCodeType LogStatusCodeType { get; set; }

        public string URL { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return LogStatusCodeId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.LogStatusCode;
        }

        #endregion
    }
}
