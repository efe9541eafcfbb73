using System.Collections.Generic;
using System.IO;
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes
{
    /// <summary>
    /// Context-and-body plugins that can also suggest expressions from a selection; the Logging
    /// Service extracts with them like with the plain context body types.
    /// </summary>
    public abstract class SearchFieldContextBodyResolverExpressionType : SearchFieldContextBodyExpressionType, IExpressionResolver
    {
        public abstract HashSet<string> ResolveExpressions(IDictionary<string, object> context, Stream body, InputSelection bodyInputSelection, string contextKeySelected, InputSelection contextValueInputSelection);
    }
}
