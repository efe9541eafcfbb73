namespace VALRITO.Models.Generic.Mustache.Fields
{
    /// <summary>
    /// The kind of an action's field: text, a whole number, a value the client fills in itself
    /// without asking (resource, category and application names), or an object sent as JSON. The
    /// services name the same kind in several ways, so each spelling is an alias of one of the four.
    /// </summary>
    public enum FieldType
    {
        String,
        Int,
        Hidden,
        Object,

        Text = String,
        Integer = Int,
        NUMBER = Int,
        HIDDEN = Hidden,
        hidden = Hidden,
        Parameter = Object
    }
}
