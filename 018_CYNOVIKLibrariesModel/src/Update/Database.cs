/*
 * Describes one database by name, server, version and relative path.
 */
using System;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.Model.Update
{
    public class Database
    {
        public string Version { get; set; }

        public string Server { get; set; }

        public string Name { get; set; }

        public string RelativePath { get; set; }

        /// <summary>
        /// Not marked override, so calls through an object reference still get object.ToString;
        /// null fields format as empty quotes.
        /// </summary>
        public string ToString()
        {
            return string.Format("Name='{0}', Server='{1}', Version='{2}', RelativePath='{3}'", Name, Server, Version, RelativePath);
        }
    }
}
