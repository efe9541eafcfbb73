/*
 * Raw custom metadata entry from the export, converted by landscapeHelper into definitions and
 * values.
 */
using System.Collections.Generic;

namespace VALRITO.Velbenor.BIPtoIMConverter.Models.Config
{
    public class customMetaData
    {
        public string name { get; set; }
        public string type { get; set; }
        public List<string> selectValues { get; set; }
        public object data { get; set; }
    }
}
