/*
 * Plain data model with a name, a state string and a non-nullable UTC modification time.
 */
using System;

namespace CYNOVIK.Libraries.Azure.Utils.Models
{
    public class Properties
    {
        public DateTime LastModifiedTimeUtc { get; set; }
        public string Name { get; set; }
        public string State { get; set; }
    }
}
