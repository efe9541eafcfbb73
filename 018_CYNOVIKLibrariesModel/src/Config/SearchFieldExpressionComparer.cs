using CYNOVIK.Libraries.Model.Config.Comparers;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Matches search field expressions by item type and id, like SearchFieldExpression_Id_Comparer would.
    /// </summary>
    public class SearchFieldExpressionComparer : Standard_Id_Comparer
    {
    }
}
