/*
 * Config item for a tag on articles; it adds only its own id to StandardItem and reports
 * ArticleTag as its config item type.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A tag that groups articles.
    /// </summary>
    [Serializable]
    public class ArticleTag : StandardItem
    {
        #region Public Properties

        public int? ArticleTagId { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the nullable ArticleTagId, so this is null when no id is set.
        /// </summary>
        public override int? GetItemId()
        {
            return ArticleTagId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.ArticleTag;
        }

        #endregion
    }
}
