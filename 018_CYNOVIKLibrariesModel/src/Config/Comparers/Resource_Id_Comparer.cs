namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // Resource
    //
    public class Resource_Id_Comparer : Standard_Id_Comparer
    {
    }
}
