/*
 * Abstract base for multi-value expression types, shaped like SearchFieldExpressionType but
 * implementing the list-returning interface. Subclasses supply identity and
 * ExtractValuesFromMessage.
 */
using System.Collections.Generic;
using System.IO;
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes
{
    /// <summary>
    /// Shares no base class with SearchFieldExpressionType; the two relate only through
    /// ISearchFieldExpressionTypeBase.
    /// </summary>
    public abstract class SearchFieldMultipleValuesExpressionType : ISearchFieldMultipleValuesExpressionType
    {
        #region protected fields

        protected System.Guid pluginGUID;
        protected string name;
        protected string description;

        #endregion

        #region Properties

        public abstract System.Guid PluginGUID { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }

        #endregion

        #region Public methods

        public abstract List<string> ExtractValuesFromMessage(string expression, Stream stream);

        /// <summary>
        /// Concrete auto-property, the same as in the single-value base.
        /// </summary>
        public int SearchFieldExpressionTypeId { get; set; }

        #endregion
    }
}
