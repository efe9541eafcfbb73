namespace VALRITO.Models.Generic.Mustache.Fields
{
    /// <summary>
    /// One parameter of an Action: the name the client sends it under, its kind and its help text.
    /// </summary>
    public class Field
    {
        public string Name { get; set; }

        public FieldType FieldType { get; set; }

        public string Description { get; set; }
    }
}
