namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // LogStatusCode
    //
    public class LogStatusCode_Id_Comparer : Standard_Id_Comparer
    {
    }
}
