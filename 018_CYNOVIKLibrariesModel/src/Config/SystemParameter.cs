/*
 * Adds only an id to Parameter and reports the SystemParameter kind, so it is told apart from
 * other parameter kinds by GetConfigItemType and SystemParameterId.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A setting of the whole installation, read by its Key.
    /// </summary>
    [Serializable]
    public class SystemParameter : Parameter
    {
        #region Public Properties

        public int? SystemParameterId { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Null whenever SystemParameterId is unset.
        /// </summary>
        public override int? GetItemId()
        {
            return SystemParameterId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.SystemParameter;
        }

        #endregion
    }
}
