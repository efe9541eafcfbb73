/*
 * Settings for one monitored folder: the base location settings plus a category ID, a file-name
 * listing flag, a time evaluation choice and impersonation.
 */
using CYNOVIK.MonitorAgent.FileFolder.Models.Interfaces;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.Settings
{
    public class FolderConfiguration : BaseLocationConfiguration
    {
        public int CategoryId { get; set; }
        public bool ReturnAllFileNames { get; set; }
        public TimeEvaluationType TimeEvaluationType { get; set; }
        public Impersonation Impersonation { get; set; }
    }
}
