namespace CYNOVIK.Libraries.Model.AutoFields.Interfaces
{
    /// <summary>
    /// Marker for the current values of a generated form; each agent has its own values class.
    /// </summary>
    public interface IValues
    {
    }
}
