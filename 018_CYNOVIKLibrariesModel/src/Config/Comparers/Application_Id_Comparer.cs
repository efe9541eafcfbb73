namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // Application
    //
    public class Application_Id_Comparer : Standard_Id_Comparer
    {
    }
}
