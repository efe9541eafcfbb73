using System;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class NsfFileInfo
    {
        /// <summary> Gets the creation date and time of this file.</summary>
        public DateTime CreateDateTime { get; internal set; }

        /// <summary> Gets the file name of this file (if this is a file).</summary>
        public string Filename { get; set; }

        /// <summary> Gets whether or not this file is a directory.</summary>
        public bool IsDir { get; internal set; }

        /// <summary> Gets whether or not this file is a file.</summary>
        public bool IsFile { get; internal set; }

        /// <summary> Gets the modification date and time of this file.</summary>
        public DateTime ModifiedDateTime { get; internal set; }

        /// <summary> Gets the path where this file is located (path/filename).</summary>
        public string Path { get; internal set; }

        /// <summary> Gets the size of this file</summary>
        public long Size { get; internal set; }
    }
}
