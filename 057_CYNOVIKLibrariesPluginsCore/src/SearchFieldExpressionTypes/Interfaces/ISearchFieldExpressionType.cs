/*
 * Single-value extraction contract: apply an expression to a message stream and return one string.
 */
using System.IO;
namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces
{
    public interface ISearchFieldExpressionType : ISearchFieldExpressionTypeBase
    {
        string ExtractValueFromMessage(string expression, Stream stream);
    }
}
