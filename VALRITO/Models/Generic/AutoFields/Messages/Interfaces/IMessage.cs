namespace VALRITO.Models.Generic.AutoFields.Messages.Interfaces
{
    /// <summary>
    /// Marker for the messages of a form field, one property per validation rule, named after the
    /// rule (required, min, ...).
    /// </summary>
    public interface IMessage
    {
    }
}
