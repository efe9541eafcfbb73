using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A comparison offered for search fields of one data type.
    /// </summary>
    [Serializable]
    public class MathematicalOperator
    {
        #region Public Properties

        public int MathematicalOperatorId { get; set; }

        /// <summary>
        /// The data type the operator works on.
        /// </summary>
        public int SearchFieldDataTypeId { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// SQL text of the comparison; FIELD stands for the field and {0} for the value.
        /// </summary>

        public string Operator { get; set; }

        public int DisplayOrder { get; set; }

        #endregion
    }
}
