/*
 * A keyed setting of the repository automapping. It reuses the Parameter base, which carries the
 * Key, and adds only its own id and item type tag.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A setting of the repository automapping, read by its Key.
    /// </summary>
    [Serializable]
    public class RepositoryParameter : Parameter
    {
        #region Public Properties

        public int? RepositoryParameterId { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Null until the parameter has an id.
        /// </summary>
        public override int? GetItemId()
        {
            return RepositoryParameterId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.RepositoryParameter;
        }

        #endregion
    }
}
