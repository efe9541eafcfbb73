namespace VALRITO.Models.Generic.AutoFields.Schemas.Interfaces
{
    /// <summary>
    /// Marker for the option lists a form's selects read ($AutoField.values.X); each agent has its
    /// own values class, serialized with its own properties.
    /// </summary>
    public interface IValues
    {
    }
}
