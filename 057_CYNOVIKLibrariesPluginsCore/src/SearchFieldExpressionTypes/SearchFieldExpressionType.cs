/*
 * Abstract base for single-value expression types. Subclasses supply the identity properties and
 * the extraction logic, and the base supplies a settable SearchFieldExpressionTypeId.
 */
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes
{
    public abstract class SearchFieldExpressionType : ISearchFieldExpressionType
    {
        #region protected fields

        /// <summary>
        /// Protected storage that subclasses can use to back the abstract properties below.
        /// </summary>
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

        public abstract string ExtractValueFromMessage(string expression, System.IO.Stream stream);

        /// <summary>
        /// The only concrete member here, a plain auto-property.
        /// </summary>
        public int SearchFieldExpressionTypeId { get; set; }

        #endregion
    }
}
