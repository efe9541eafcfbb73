namespace VALRITO.Models.Generic.AutoFields.Schemas.Interfaces
{
    /// <summary>
    /// One entry of a form: the model property it binds to, the kind of entry and its help text.
    /// Containers hold lists of this interface.
    /// </summary>
    public interface ISchema
    {
        string property { get; set; }

        string type { get; set; }

        string description { get; set; }
    }
}
