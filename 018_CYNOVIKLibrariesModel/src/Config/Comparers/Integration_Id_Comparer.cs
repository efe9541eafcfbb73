namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // Integration
    //
    public class Integration_Id_Comparer : Standard_Id_Comparer
    {
    }
}
