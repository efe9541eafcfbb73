/*
 * Extends the base location settings with a category ID, a time evaluation choice, impersonation
 * and child-folder exclusions. It also carries result fields: status code, exception message and
 * error file names.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.FileFolder.Models.Interfaces;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class ResourcePath : BaseLocationConfiguration
    {
        public int CategoryId { get; set; }
        public string ExceptionMessage { get; set; }
        public string[] ErrorFilenames { get; set; }
        public bool ReturnAllFileNames { get; set; }
        /// <summary>
        /// May be null when not set; nothing here initialises it.
        /// </summary>
        public List<ExcludeChildFolder> ExcludeChildFolder { get; set; }
        /// <summary>
        /// Check the LastWriteTime or CreationTime.
        /// </summary>
        public TimeEvaluationType TimeEvaluationType { get; set; }
        public ResourceStatusCode StatusCode { get; set; }
        public Impersonation Impersonation { get; set; }
    }
}
