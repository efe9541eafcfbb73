namespace VALRITO.Models.Generic.AutoFields.Attributes.Interfaces
{
    /// <summary>
    /// Marker for the attribute set of a form field (required, ngShow, min, max, ...). Each
    /// implementation holds its own lower-case properties, which are written as they are.
    /// </summary>
    public interface IAttribute
    {
    }
}
