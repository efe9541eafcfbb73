/*
 * One row of a log file listing.
 */
using System;
using System.Web;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Models.ViewModels
{
    public class ShowLogFilesRowViewModel
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        /// <summary>
        /// Encoded on each read, so it tracks FullPath and fits a query string; a space becomes +.
        /// </summary>
        public string FullPathEncoded { get { return HttpUtility.UrlEncode(FullPath); } }
        public string Time { get; set; }
        public DateTime DateTime { get; set; }
        public string Size { get; set; }
    }
}
