namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // Filter
    //
    public class Filter_Id_Comparer : Standard_Id_Comparer
    {
    }
}
