/*
 * Adds a category id, a flag for returning all file names and a choice of creation or modification
 * time to the shared location settings.
 */
using CYNOVIK.MonitorAgent.MessageQueue.Models.Interfaces;

namespace CYNOVIK.MonitorAgent.MessageQueue.Models
{
    public class FolderConfiguration : BaseLocationConfiguration
    {
        public int CategoryId { get; set; }
        public bool ReturnAllFileNames { get; set; }


        public TimeEvaluationType TimeEvaluationType { get; set; }
    }
}
