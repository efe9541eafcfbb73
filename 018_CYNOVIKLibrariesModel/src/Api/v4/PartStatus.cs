/*
 * Carries one part's status, message, promotion flag and Count, which ShuttleStatus sums per
 * severity.
 */
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Api.v4
{
    public class PartStatus
    {
        public bool IsPromoted { get; set; }
        public MonitorStatusCode Status { get; set; }
        public string Message { get; set; }
        public int Count { get; set; }
    }
}
