namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // MessageType
    //
    public class MessageType_Id_Comparer : Standard_Id_Comparer
    {
    }
}
