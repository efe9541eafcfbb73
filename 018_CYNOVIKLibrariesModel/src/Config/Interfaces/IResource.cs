/*
 * A monitored resource: a monitor item tied to an application, a category and a monitor agent. It
 * carries a status code, an error code and log text, a list of auto-healings, and an optional
 * expected code for each actual state.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    public interface IResource : IMonitorItem
    { 
        Config.Application Application { get; set; }

        List<Config.AutoHealing> AutoHealings { get; set; }

        Config.Category Category { get; set; }

        int ErrorCode { get; set; }

        /// <summary>
        /// Nullable, so a missing expectation differs from OK, which is 0 in MonitorStatusCode.
        /// </summary>
        MonitorStatusCode? ExpectedErrorStatusCode { get; set; }

        MonitorStatusCode? ExpectedOkStatusCode { get; set; }

        /// <summary>
        /// Has no setter, so each implementer computes it.
        /// </summary>
        MonitorStatusCode ExpectedStatusCode { get; }

        MonitorStatusCode? ExpectedUnavailableStatusCode { get; set; }

        MonitorStatusCode? ExpectedWarningStatusCode { get; set; }

        string LogText { get; set; }

        int? ResourceId { get; set; }

        Config.MonitorAgent MonitorAgent { get; set; }

        int Status { get; set; }

        MonitorStatusCode StatusCode { get; set; }
        
        /// <summary>
        /// Both flags are read-only and are left to the implementer to derive.
        /// </summary>
        bool UsingAutoHealing { get; }
        
        bool UsingExpectedState { get; }
    }
}
