namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // FilterGroup
    //
    public class FilterGroup_Id_Comparer : Standard_Id_Comparer
    {
    }
}
