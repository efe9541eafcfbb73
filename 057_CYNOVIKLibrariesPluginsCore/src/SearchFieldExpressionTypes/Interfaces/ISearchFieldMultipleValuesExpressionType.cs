/*
 * Multi-value extraction contract: apply an expression to a message stream and return a list of
 * strings.
 */
using System.Collections.Generic;
using System.IO;
namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces
{
    public interface ISearchFieldMultipleValuesExpressionType : ISearchFieldExpressionTypeBase
    {
        List<string> ExtractValuesFromMessage(string expression, Stream stream);
    }
}
