namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces
{
    /// <summary>
    /// Context-and-body expression types whose expression yields several values; registered and
    /// called like the plain context body types.
    /// </summary>
    public interface ISearchFieldContextBodyMultipleExpressionType : ISearchFieldContextBodyExpressionType
    {
    }
}
