using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// One page of a message view search.
    /// </summary>
    [Serializable]
    public class SearchResults
    {
        #region Public Properties

        public List<SearchResult> SearchResult { get; set; }

        /// <summary>
        /// All matches in every log database searched, of which SearchResult holds one page.
        /// </summary>
        public long TotalNumberOfTrackedEvents { get; set; }

        #endregion
    }
}
