/*
 * Config item for a knowledge base article whose list properties link it to resources, categories,
 * applications and tags; GetItemId and GetConfigItemType let shared code treat it like any other
 * StandardItem.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A knowledge base article about resources, categories and applications.
    /// </summary>
    [Serializable]
    public class Article : StandardItem
    {
        #region Public Properties

        public int? ArticleId { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        /// <summary>
        /// None of the lists is initialized here, so on a new instance each one is null until it is
        /// filled.
        /// </summary>
        public List<ArticleTag> ArticleTags { get; set; }

        public List<Resource> Resources { get; set; }

        public List<Category> Categories { get; set; }

        public List<Application> Applications { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return ArticleId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Article;
        }

        #endregion
    }
}
