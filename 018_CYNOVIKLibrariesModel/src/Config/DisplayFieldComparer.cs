using CYNOVIK.Libraries.Model.Config.Comparers;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Matches columns by item type and id, like DisplayField_Id_Comparer would.
    /// </summary>
    public class DisplayFieldComparer : Standard_Id_Comparer
    {
    }
}
