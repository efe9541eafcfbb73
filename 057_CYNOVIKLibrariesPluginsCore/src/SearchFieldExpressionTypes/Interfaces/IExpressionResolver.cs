using System.Collections.Generic;
using System.IO;
namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces
{
    /// <summary>
    /// Plugins that can suggest expressions from a selection in the body or in a context value.
    /// </summary>
    public interface IExpressionResolver
    {
        HashSet<string> ResolveExpressions(IDictionary<string, object> context, Stream body, InputSelection bodyInputSelection, string contextKeySelected, InputSelection contextValueInputSelection);
    }
}
