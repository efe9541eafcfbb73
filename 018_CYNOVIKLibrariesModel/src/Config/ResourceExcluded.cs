using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A resource excluded from a monitor view.
    /// </summary>
    [Serializable]
    public class ResourceExcluded : Resource
    {
        #region Public Properties

        /// <summary>
        /// Why and until when the resource is left out of a monitor view; no end date means for good.
        /// </summary>
        public string ExcludeNote { get; set; }

        public DateTime? ExcludeUntilDateTime { get; set; }

        #endregion
    }
}
