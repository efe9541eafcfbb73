using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;

namespace Gallerel.Service.LoggingService.Models
{
    /// <summary>
    /// A pairing of a search field expression type with the plugin instance that evaluates it.
    /// </summary>
    public class ProcessingPlugin
    {
        /// <summary>
        /// Gets a value indicating whether this <see cref="ProcessingPlugin"/> is the plugin loaded.
        /// </summary>
        /// <value>
        ///   <c>true</c> if loaded; otherwise, <c>false</c>.
        /// </value>
        public bool Loaded
        {
            get
            {
                // Loaded is derived only from Plugin; a null plugin means the type is known but
                // its code was not loaded.
                return this.Plugin != null; 
            }
        }

        /// <summary>
        /// Gets or sets the search field expression type.
        /// </summary>
        /// <value>
        /// The search field expression type.
        /// </value>
        public SearchFieldExpressionType SearchFieldExpressionType { get; set; }

        /// <summary>
        /// Gets or sets the plugin.
        /// </summary>
        /// <value>
        /// The plugin.
        /// </value>
        public ISearchFieldExpressionTypeBase Plugin { get; set; }
    }
}
