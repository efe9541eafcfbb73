/*
 * Contract for a configuration item with settable name, website and artifact-renaming strings.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public interface IRepositoryItem
    {
        string Name { get; set; }
        string WebSite { get; set; }
        string ArtifactRenaming { get; set; }
    }
}
