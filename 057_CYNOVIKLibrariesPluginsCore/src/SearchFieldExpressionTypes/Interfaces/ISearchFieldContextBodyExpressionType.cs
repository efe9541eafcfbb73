using System.Collections.Generic;
using System.IO;
namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces
{
    /// <summary>
    /// Expression types that read values from an event's context and body together. They carry
    /// the web site, version and settings schema the Logging Service registers, and may rewrite
    /// stored expressions when a new version is loaded.
    /// </summary>
    public interface ISearchFieldContextBodyExpressionType : ISearchFieldExpressionTypeBase
    {
        string WebSite { get; }
        string Version { get; }
        string SettingsSchema { get; }

        /// <summary>
        /// Returns the expression in the form this version of the plugin uses.
        /// </summary>
        string UpdateExpression(string expression);

        /// <summary>
        /// Returns every value the expression matches in the context and the body.
        /// </summary>
        HashSet<string> ExtractValuesFromEvent(string expression, IDictionary<string, object> context, Stream body);
    }
}
