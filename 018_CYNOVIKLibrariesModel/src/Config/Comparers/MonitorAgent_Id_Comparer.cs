namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // MonitorAgent
    //
    public class MonitorAgent_Id_Comparer : Standard_Id_Comparer
    {
    }
}
