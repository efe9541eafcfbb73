/*
 * Plain data holders that pair a timestamp with the file and line it came from. The details
 * variant adds the line text and a details row view model.
 */
using System;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Models
{
    public class ValueDateLocation
    {
        public DateTime DateTime { get; set; }
        public string Filename { get; set; }
        public int Line { get; set; }
    }

    public class ValueDateLocationEventDetails
    {
        public DateTime DateTime { get; set; }
        public string Filename { get; set; }
        public int LineNumber { get; set; }
        public string Line { get; set; }
        public ViewModels.LogFileEventsDetailsRowViewModel Details { get; set; }
    }
}
