/*
 * The result of a settings check: a success flag and a message explaining any failure.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public class ValidationResponse
    {
        public bool Successful { get; set; }

        public string Information { get; set; }
    }
}
