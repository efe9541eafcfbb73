/*
 * Holds the text fields of one line pattern; every property is a string, with no parsing or checks
 * here.
 */
namespace CYNOVIK.MonitorAgent.LogFileEvents.Models
{
    public class RegexMatch
    {
        public string LineContains { get; set; }
        public string MatchDate { get; set; }
        public string MatchDateGroups { get; set; }
        public string MatchValue { get; set; }
        public string MatchValueGroups { get; set; }
        public string ErrorIfOnLine { get; set; }
    }
}
