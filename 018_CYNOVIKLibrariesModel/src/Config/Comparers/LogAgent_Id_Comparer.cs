namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // LogAgent
    //
    public class LogAgent_Id_Comparer : Standard_Id_Comparer
    {
    }
}
