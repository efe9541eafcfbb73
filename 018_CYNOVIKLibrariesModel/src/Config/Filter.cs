using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// One condition of a filter group: a field, an operator and a value.
    /// </summary>
    [Serializable]
    public class Filter : ConfigCreatedChangedItem
    {
        #region Public Properties

        public int? FilterId { get; set; }

        public int? FilterGroupId { get; set; }

        public FilterType FilterType { get; set; }

        /// <summary>
        /// The field filtered on; the id that is set matches FilterType.
        /// </summary>
        public int? SearchFieldId { get; set; }

        public int? EventDetailId { get; set; }

        public int? EventCommentId { get; set; }

        public int? ResourceDetailId { get; set; }

        public int LogicalOperatorId { get; set; }

        public int MathematicalOperatorId { get; set; }

        public int DisplayOrder { get; set; }

        public string Value { get; set; }

        public string Placeholder { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return FilterId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Filter;
        }

        #endregion
    }
}
