using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes
{
    /// <summary>
    /// Base class the Logging Service recognises context-and-body plugins with several values per
    /// expression by (it compares a plugin's base type with this one).
    /// </summary>
    public abstract class SearchFieldContextBodyMultipleExpressionType : SearchFieldContextBodyExpressionType, ISearchFieldContextBodyMultipleExpressionType
    {
    }
}
