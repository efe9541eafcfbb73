namespace VALRITO.Models.Generic.Models
{
    /// <summary>
    /// Marks a settings class whose rows the remote configuration edits as a table
    /// (DataPower's notification rules). Its callers use no members.
    /// </summary>
    public interface ITableScript
    {
    }
}
