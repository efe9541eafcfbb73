using CYNOVIK.Libraries.Model.Config.Comparers;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Matches monitor views by item type and id.
    /// </summary>
    public class MonitorViewComparer : Standard_Id_Comparer
    {
    }
}
