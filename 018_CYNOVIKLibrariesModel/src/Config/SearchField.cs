/*
 * Defines a search field as a standard item: its data type, the expressions that take its value
 * from events, its links and the comparison operators offered for it. GetKnownSearchFieldDataType
 * turns the data type's id into the KnownSearchFieldDataTypes enum.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A value taken from the events by its expressions, to search and group the events on.
    /// </summary>
    [Serializable]
    public class SearchField : StandardItem
    {
        #region Public Properties

        public int? SearchFieldId { get; set; }

        /// <summary>
        /// Limited to 256 characters and labelled Artifact Renaming for DataAnnotations validation
        /// and display.
        /// </summary>
        [StringLength(256)]
        [Display(Name = "Artifact Renaming")]
        public string ArtifactRenaming { get; set; }

        public SearchFieldDataType SearchFieldDataType { get; set; }

        public IList<SearchFieldExpression> SearchFieldExpressions { get; set; }

        public List<SearchFieldLink> SearchFieldLinks { get; set; }

        public IList<MathematicalOperator> MathematicalOperators { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return SearchFieldId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.SearchField;
        }

        public KnownSearchFieldDataTypes GetKnownSearchFieldDataType()
        {
            // Casts the id directly, so a null SearchFieldDataType throws. An id with no matching
            // enum member still gives an unnamed enum value.
            return (KnownSearchFieldDataTypes)SearchFieldDataType.SearchFieldDataTypeId;
        }

        #endregion
    }
}
