/*
 * Contract for a configuration item with a readable and writable name and website string.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public interface IMonitorItem
    {
        string Name { get; set; }
        string WebSite { get; set; }
    }
}
