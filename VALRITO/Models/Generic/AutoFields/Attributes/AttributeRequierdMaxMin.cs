namespace VALRITO.Models.Generic.AutoFields.Attributes
{
    /// <summary>
    /// A required number field with its bounds.
    /// </summary>
    public class AttributeRequierdMaxMin : AttributeRequierd
    {
        public int max { get; set; }

        public int min { get; set; }
    }
}
