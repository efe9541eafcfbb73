/*
 * Configuration item for one link of a search field, tied to the field by SearchFieldId and placed
 * among that field's other links by Order.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A link shown with the values of a search field.
    /// </summary>
    [Serializable]
    public class SearchFieldLink : StandardItem
    {
        #region Public Properties

        public int? SearchFieldLinkId { get; set; }

        public int SearchFieldId { get; set; }

        /// <summary>
        /// A plain int, so a link saved without an order gets 0, and nothing here makes Order
        /// unique within one SearchFieldId.
        /// </summary>
        public int Order { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return SearchFieldLinkId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.SearchFieldLink;
        }

        #endregion
    }
}
