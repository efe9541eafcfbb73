/*
 * Holds one folder name, used in the exclusion lists of the location models.
 */
namespace CYNOVIK.MonitorAgent.MessageQueue.Models
{
    public class ExcludeChildFolder
    {
        public string Name { get; set; }
    }
}
