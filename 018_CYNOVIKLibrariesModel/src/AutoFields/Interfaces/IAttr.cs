namespace CYNOVIK.Libraries.Model.AutoFields.Interfaces
{
    /// <summary>
    /// Marker for the attribute set of a form field (required, ngShow, ...). Each implementation
    /// holds its own lower-case properties, which are written as they are.
    /// </summary>
    public interface IAttr
    {
    }
}
