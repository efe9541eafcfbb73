/*
 * Rows returned by GetFilesDetails: a list of per-file entries plus the name of the time type
 * used, with each entry carrying its file, folder, status and time.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class FilesDetails
    {
        public List<FileDetails> Files;
        public string TimeEvaluationType;
    }

    public class FileDetails
    {
        public string Name;
        public string Directory;
        public DateTime DateTime;
        public Libraries.Contracts.DataContracts.ResourceStatusCode StatusCode;
        /// <summary>
        /// Holds the formatted text for display, while DateTime keeps the raw value that sorting
        /// uses.
        /// </summary>
        public string Time;

        /// <summary>
        /// Any status other than Warning, Error or Unavailable, including Ok, reads as "Ok".
        /// </summary>
        public string State
        {
            get
            {
                if (StatusCode == Libraries.Contracts.DataContracts.ResourceStatusCode.Warning)
                    return "Warning";

                if (StatusCode == Libraries.Contracts.DataContracts.ResourceStatusCode.Error)
                    return "Error";

                if (StatusCode == Libraries.Contracts.DataContracts.ResourceStatusCode.Unavailable)
                    return "Unavailable";

                return "Ok";
            }
        }
    }
}
