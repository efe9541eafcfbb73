using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A group of resources in a monitor agent, such as a kind of artifact.
    /// </summary>
    [Serializable]
    public class Category : MonitorItem
    {
        #region Public Properties

        public int? CategoryId { get; set; }

        public MonitorAgent MonitorAgent { get; set; }

        public Source Source { get; set; }

        public List<Article> Articles { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Category;
        }

        #endregion
    }
}
