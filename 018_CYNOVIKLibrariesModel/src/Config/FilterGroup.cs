using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A group of filters and sub groups of a view, joined by its logical operator.
    /// </summary>
    [Serializable]
    public class FilterGroup : ConfigCreatedChangedItem
    {
        #region Public Properties

        public int? FilterGroupId { get; set; }

        public int? ParentFilterGroupId { get; set; }

        public int? MessageViewId { get; set; }

        public RestrictionType RestrictionType { get; set; }

        /// <summary>
        /// 1 is AND, 2 is OR.
        /// </summary>
        public int LogicalOperatorId { get; set; }

        public int DisplayOrder { get; set; }

        public List<FilterGroup> FilterGroups { get; set; }

        public List<Filter> Filters { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return FilterGroupId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.FilterGroup;
        }

        #endregion
    }
}
