/*
 * Describes an expression plug-in as a configuration item: its id, the assembly that holds it and
 * a schema for its settings, with the two overrides reporting SearchFieldExpressionTypeId and the
 * SearchFieldExpressionType kind.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A plug-in that evaluates search field expressions; StaticSearchFieldExpressionTypeId lists the built-in one.
    /// </summary>
    [Serializable]
    public class SearchFieldExpressionType : StandardItem
    {
        #region Public Properties

        public int? SearchFieldExpressionTypeId { get; set; }

        /// <summary>
        /// Identifies the plug-in by its GUID and version; it is a plain reference, and nothing
        /// here requires it to be set.
        /// </summary>
        public SearchFieldExpressionTypeAssembly Assembly { get; set; }

        public string SettingsSchema { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return SearchFieldExpressionTypeId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.SearchFieldExpressionType;
        }

        #endregion
    }
}
