/*
 * Holds a single exit code, stored as a string.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
   public class ExitCode
    {
       public string Value { get; set; }
    }
}
