using CYNOVIK.Libraries.Model.Config.Comparers;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Matches filters by item type and id, like Filter_Id_Comparer would.
    /// </summary>
    public class FilterComparer : Standard_Id_Comparer
    {
    }
}
