/*
 * Brings a deserialized settings model up to date in place and returns the same instance. Null
 * Applications, LogFileEvents and LogFileContents lists become empty ones first. Then a "1.0"
 * model is marked "1.1" and every log file event gets a modified-time filter.
 */
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings;
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.LogFileEvents
{
    public class Core
    {
        public static SettingsModel RefreshToLatestVersion(SettingsModel settingsModel)
        {
            if (settingsModel.Applications == null)
                settingsModel.Applications = new List<Application>();

            if (settingsModel.LogFileEvents == null)
                settingsModel.LogFileEvents = new List<LogFileEvent>();

            if (settingsModel.LogFileContents == null)
                settingsModel.LogFileContents = new List<LogFileContent>();
            
            if (Strings.Compare(settingsModel.Version, "1.0", true))
            {
                settingsModel.Version = "1.1";

                foreach (var logFileEvent in settingsModel.LogFileEvents)
                {
                    logFileEvent.IncludeFileByTime = IncludeFileByTime.Modified;
                    // TimeSpan text for one day (days.hours:minutes:seconds). Models at any other
                    // version are left unchanged.
                    logFileEvent.IncludeFileTimeSpan = "1.00:00:00";
                }
            }

            return settingsModel;
        }
    }
}
