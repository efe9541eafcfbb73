/*
 * Pairs an output stream with an id, name and time stamp. Nothing here opens or disposes the
 * stream.
 */
using System;
using System.IO;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class FileData
    {
        public Guid Id { get; set; }
        public Stream Output { get; set; }
        public DateTime DateTime { get; set; }
        public string Name { get; set; }
    }
}
