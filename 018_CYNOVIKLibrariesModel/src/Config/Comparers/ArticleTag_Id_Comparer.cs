namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // ArticleTag
    //
    public class ArticleTag_Id_Comparer : Standard_Id_Comparer
    {
    }
}
