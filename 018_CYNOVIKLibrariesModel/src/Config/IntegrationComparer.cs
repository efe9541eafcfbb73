using CYNOVIK.Libraries.Model.Config.Comparers;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Matches integrations by item type and id, like Integration_Id_Comparer would.
    /// </summary>
    public class IntegrationComparer : Standard_Id_Comparer
    {
    }
}
