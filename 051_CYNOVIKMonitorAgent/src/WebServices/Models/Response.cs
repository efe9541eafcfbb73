using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    /// <summary>
    /// What an answer must be: its status code among the expected ones, its time under the
    /// warning and error times (over the given number of samples) and its body passing the
    /// evaluations.
    /// </summary>
    public class Response
    {
        public bool ErrorTimeEnabled { get; set; }
        public int ErrorSamplesCount { get; set; }
        public int ErrorTime { get; set; }
        public bool WarningTimeEnabled { get; set; }
        public int WarningSamplesCount { get; set; }
        public int WarningTime { get; set; }
        public List<ExpectedHttpStatusCode> ExpectedHttpStatusCodes { get; set; }
        public List<BodyEvaluation> BodyEvaluations { get; set; }
    }
}
