using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A filter of a view as the search shows it: the field, its operators and the value.
    /// </summary>
    [Serializable]
    public class FieldExpression
    {
        #region Public Properties

        public int? FilterId { get; set; }

        public SearchFieldConfiguration SearchField { get; set; }

        public LogicalOperator LogicOperator { get; set; }

        public MathematicalOperator MathOperator { get; set; }

        public string Value { get; set; }

        #endregion
    }
}
