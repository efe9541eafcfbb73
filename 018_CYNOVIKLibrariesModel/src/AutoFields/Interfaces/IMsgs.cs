namespace CYNOVIK.Libraries.Model.AutoFields.Interfaces
{
    /// <summary>
    /// Marker for the validation messages of a form field.
    /// </summary>
    public interface IMsgs
    {
    }
}
