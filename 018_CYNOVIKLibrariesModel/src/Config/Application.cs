using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A group of resources in a monitor agent, such as a business application.
    /// </summary>
    [Serializable]
    public class Application : MonitorItem
    {
        #region Public Properties

        public int? ApplicationId { get; set; }

        public MonitorAgent MonitorAgent { get; set; }

        /// <summary>
        /// The older name of the monitor agent; data access fills it with the id and name only.
        /// </summary>
        public Source Source { get; set; }

        public List<Article> Articles { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Application;
        }

        #endregion
    }
}
