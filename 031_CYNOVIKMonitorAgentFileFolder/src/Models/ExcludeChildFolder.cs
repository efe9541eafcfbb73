/*
 * Holds one child folder name; ResourcePath keeps a list of these.
 */
namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class ExcludeChildFolder
    {
        public string Name { get; set; }
    }
}
