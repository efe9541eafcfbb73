namespace CYNOVIK.Libraries.Model.Config.Comparers
{
    //
    // AutoHealing
    //
    public class AutoHealing_Id_Comparer : Standard_Id_Comparer
    {
    }
}
