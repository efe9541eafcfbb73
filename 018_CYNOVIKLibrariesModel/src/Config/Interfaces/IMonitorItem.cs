/*
 * A monitor item is an audited, deletable config item with a name, a description, a website and an
 * artifact renaming.
 */
namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    public interface IMonitorItem : IConfigDeletedItem
    {
        string Name { get; set; }
        string Description { get; set; }
        string WebSite { get; set; }
        string ArtifactRenaming { get; set; }       
    }
}
