/*
 * Groups a file name, its output text and a timestamp in one record.
 */
using System;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Models
{
    public class FileData
    {
        public string Filename { get; set; }
        public string Output { get; set; }
        public DateTime DateTime { get; set; }
    }
}
