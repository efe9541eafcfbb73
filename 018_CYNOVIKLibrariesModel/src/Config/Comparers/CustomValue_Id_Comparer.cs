namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // CustomValue
    //
    public class CustomValue_Id_Comparer : Standard_Id_Comparer
    {
    }
}
