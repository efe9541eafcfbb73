namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // System
    //
    public class System_Id_Comparer : Standard_Id_Comparer
    {
    }
}
