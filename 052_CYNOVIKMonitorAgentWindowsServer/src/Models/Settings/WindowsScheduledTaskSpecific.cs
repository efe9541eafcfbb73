/*
 * A named Time setting with a list of expected exit codes; nothing here creates the list, so it
 * starts null.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings.Interfaces;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class WindowsScheduledTaskSpecific : SpecificTime
    {
        public List<ExitCode> ExpectedExitCodes { get; set; }
    }
}
