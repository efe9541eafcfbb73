namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // EndPoint
    //
    public class EndPoint_Id_Comparer : Standard_Id_Comparer
    {
    }
}
