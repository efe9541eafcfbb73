/*
 * Settings for monitoring Windows services: an Enabled switch, include flags, a polling interval
 * and a list of service filters, with Default supplying preset values.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings
{
    public class WindowsServicesOptions
    {
        /// <summary>
        /// Each call returns a new instance: enabled, PollingInterval 30, disabled and manual
        /// services left out, and one name filter.
        /// </summary>
        public static WindowsServicesOptions Default()
        {
            return new WindowsServicesOptions()
            {
                Enabled = true,
                PollingInterval = 30,
                IncludeDisabled = false,
                IncludeManual = false,
                WindowsServiceFilters = new List<WindowsServiceFilter>
                {
                    new WindowsServiceFilter
                    {
                        // In regex syntax this matches "Sync Host" or "CDPUserSvc", an underscore,
                        // then zero or more hex digits, so "CDPUserSvc_4f2a1" and plain
                        // "CDPUserSvc_" both match.
                        ServiceNameFilter = @"(Sync\sHost|CDPUserSvc)_([0-9a-fA-F]*)"
                    }
                }
            };
        }
        public bool Enabled { get; set; }
        public bool IncludeDisabled { get; set; }
        public bool IncludeManual { get; set; }
        public int PollingInterval { get; set; }
        public List<WindowsServiceFilter> WindowsServiceFilters { get; set; }
    }
}
