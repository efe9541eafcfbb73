using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// AND or OR between filters.
    /// </summary>
    [Serializable]
    public class LogicalOperator
    {
        #region Public Properties

        /// <summary>
        /// 1 is AND, 2 is OR.
        /// </summary>
        public int LogicalOperatorId { get; set; }

        public string DisplayName { get; set; }

        public int DisplayOrder { get; set; }

        #endregion
    }
}
