using System.Collections.Generic;
using System.IO;
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes
{
    /// <summary>
    /// Base class the Logging Service recognises context-and-body plugins by (it compares a
    /// plugin's base type with this one).
    /// </summary>
    public abstract class SearchFieldContextBodyExpressionType : ISearchFieldContextBodyExpressionType
    {
        public abstract System.Guid PluginGUID { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string WebSite { get; }
        public abstract string Version { get; }
        public abstract string SettingsSchema { get; }
        public int SearchFieldExpressionTypeId { get; set; }

        public virtual string UpdateExpression(string expression)
        {
            return expression;
        }

        public abstract HashSet<string> ExtractValuesFromEvent(string expression, IDictionary<string, object> context, Stream body);

    }
}
