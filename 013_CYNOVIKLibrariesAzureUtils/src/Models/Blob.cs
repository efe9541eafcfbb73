/*
 * Plain data model for one blob: its name, type, full path and byte length, plus creation and
 * modification times that may be null.
 */
using System;

namespace CYNOVIK.Libraries.Azure.Utils.Models
{
    public class Blob
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public DateTimeOffset? LastModifiedDate { get; set; }
        public DateTimeOffset? CreateDate { get; set; }
        public string FullPath { get; set; }
        public Int64 Length { get; set; }
    }
}
