namespace VALRITO.Models.Generic.DynamicValues.Response
{
    /// <summary>The dynamic value of one resource.</summary>
    public class ResourceResponse
    {
        public int ResourceId { get; set; }
        public string Value { get; set; }
    }
}
