/*
 * Common shape of every form schema entry: a property key, a type string and a description.
 */
namespace CYNOVIK.Libraries.Model.AutoFields.Interfaces
{
    public interface ISchema
    {
        string property { get; set; }
        string type { get; set; }
        string description { get; set; }
    }
}
