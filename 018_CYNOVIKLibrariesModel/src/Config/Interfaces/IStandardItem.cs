/*
 * A standard item is an active, deletable, audited config item with a name, a description and a
 * website.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    public interface IStandardItem : IConfigActiveDeletedItem
    {
        string Name { get; set; }
        string Description { get; set; }
        string WebSite { get; set; }
    }
}
