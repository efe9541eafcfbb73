namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // Service
    //
    public class Service_Id_Comparer : Standard_Id_Comparer
    {
    }
}
