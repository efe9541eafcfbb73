/*
 * Plain data model for one file: its name, full path and byte length, plus creation and
 * modification times that may be null.
 */
using System;

namespace CYNOVIK.Libraries.Azure.Utils.Models
{
    public class File
    {
        public string Name { get; set; }
        public DateTimeOffset? LastModifiedDate { get; set; }
        public DateTimeOffset? CreateDate { get; set; }
        public string FullPath { get; set; }
        public Int64 Length { get; set; }
    }
}
