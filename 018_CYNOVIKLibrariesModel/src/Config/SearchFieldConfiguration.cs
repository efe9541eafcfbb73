using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A search field as a view offers it, with the value and operators of the view's filter.
    /// </summary>
    [Serializable]
    public class SearchFieldConfiguration
    {
        #region Public Properties

        public SearchField SearchField { get; set; }

        public RestrictionType RestrictionType { get; set; }

        /// <summary>
        /// The value and operators the view sets on the field.
        /// </summary>
        public string SearchValue { get; set; }

        public int OperatorId { get; set; }

        public string Operator { get; set; }

        public int GroupOperatorId { get; set; }

        public string GroupOperator { get; set; }

        public bool IsDeleted
        {
            get { return SearchField != null && SearchField.IsDeleted; }
        }

        #endregion

        #region Public Methods

        public SearchFieldConfiguration() { }

        public SearchFieldConfiguration(SearchField searchField, RestrictionType restrictionType)
        {
            this.SearchField = searchField;
            this.RestrictionType = restrictionType;
        }

        #endregion
    }
}
