/*
 * Maps a JSON object with start and end day times and warning and error min-max bounds onto one
 * interval.
 */
namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
    using Newtonsoft.Json;
    public class Interval
    {
        [JsonProperty("start")]
        public DayTime Start { get; set; }

        [JsonProperty("end")]
        public DayTime End { get; set; }

        [JsonProperty("warning")]
        public MinMax Warning { get; set; }

        [JsonProperty("error")]
        public MinMax Error { get; set; }
    }
}
