namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // Contract
    //
    public class Contract_Id_Comparer : Standard_Id_Comparer
    {
    }
}
