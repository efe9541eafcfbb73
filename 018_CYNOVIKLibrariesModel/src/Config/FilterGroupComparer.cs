using CYNOVIK.Libraries.Model.Config.Comparers;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Matches filter groups by item type and id, like FilterGroup_Id_Comparer would.
    /// </summary>
    public class FilterGroupComparer : Standard_Id_Comparer
    {
    }
}
