namespace VALRITO.Models.Generic.DynamicValues.Control
{
    /// <summary>A resource whose dynamic value the client asks for, and the action that gives it.</summary>
    public class ControlResource
    {
        public int ResourceId { get; set; }
        public string Name { get; set; }
        public string CategoryName { get; set; }
        public string ApplicationName { get; set; }
        public string Action { get; set; }
    }
}
