namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // Category
    //
    public class Category_Id_Comparer : Standard_Id_Comparer
    {
    }
}
