using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The status of an integration in the monitor views.
    /// </summary>
    [Serializable]
    public class IntegrationMonitorStatus
    {
        #region Public Properties

        public int? IntegrationId { get; set; }

        public MonitorStatusCode? StatusCode { get; set; }

        #endregion
    }
}
