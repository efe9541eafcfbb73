using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VALRITO.Models.Generic.Diagnostics
{
    /// <summary>
    /// One entry of the diagnostic log, as written (one JSON object per line) to the log files and
    /// as returned by a log search.
    /// </summary>
    public class LogMessage
    {
        public DateTime Date { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public LogLevel Level { get; set; }

        public string Logger { get; set; }

        public string Message { get; set; }

        public string Exception { get; set; }
    }
}
