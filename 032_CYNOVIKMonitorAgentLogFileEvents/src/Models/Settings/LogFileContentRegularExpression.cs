/*
 * One regular expression for a content check, with whether it should match, plus Validated and
 * MatchText for recording the outcome.
 */
namespace CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings
{
    public class LogFileContentRegularExpression
    {
        // Methods

        public LogFileContentRegularExpression()
        {
            // Both constructors set Validated to false and leave MatchText null.
            Validated = false;
        }

        public LogFileContentRegularExpression(string regex, bool shouldMatch)
        {
            RegularExpressionMatch = regex;
            ShouldMatch = shouldMatch;
            Validated = false;
        }

        // Properties

        public string RegularExpressionMatch { get; set; }

        public bool ShouldMatch { get; set; }

        public bool Validated { get; set; }

        public string MatchText { get; set; }
    }
}
