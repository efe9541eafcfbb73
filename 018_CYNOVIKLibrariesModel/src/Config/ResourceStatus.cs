using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The status of a resource in a monitor view.
    /// </summary>
    [Serializable]
    public class ResourceStatus
    {
        #region Public Properties

        public int? ResourceId { get; set; }

        public MonitorStatusCode StatusCode { get; set; }

        #endregion
    }
}
