namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // TransportContract
    //
    public class TransportContract_Id_Comparer : Standard_Id_Comparer
    {
    }
}
