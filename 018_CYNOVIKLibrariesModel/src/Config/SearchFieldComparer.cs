using CYNOVIK.Libraries.Model.Config.Comparers;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Matches search fields by item type and id, like SearchField_Id_Comparer would.
    /// </summary>
    public class SearchFieldComparer : Standard_Id_Comparer
    {
    }
}
