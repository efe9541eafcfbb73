/*
 * Plain record of one found file: its time stamp, short and full name, and length.
 */
using System;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class FoundFile
    {
        public DateTime DateTime { get; set; }

        public string Name { get; set; }

        public string FullName { get; set; }

        public double Length { get; set; }
    }
}
