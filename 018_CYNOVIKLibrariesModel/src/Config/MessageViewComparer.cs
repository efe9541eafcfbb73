using CYNOVIK.Libraries.Model.Config.Comparers;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Matches message views by item type and id, like MessageView_Id_Comparer would.
    /// </summary>
    public class MessageViewComparer : Standard_Id_Comparer
    {
    }
}
