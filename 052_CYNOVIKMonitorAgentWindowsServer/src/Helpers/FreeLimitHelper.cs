using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
    /// <summary>
    /// Judges free memory or disk space against a FreeLimit: in megabytes (Fixed) or in percent of
    /// the total (Percent); at or below the error limit is Error, at or below the warning limit
    /// Warning.
    /// </summary>
    internal static class FreeLimitHelper
    {
        internal static ResourceStatusCode Evaluate(FreeLimit limit, double freeMegabytes, double totalMegabytes, string what, out string logText)
        {
            var percent = totalMegabytes <= 0 ? 0 : freeMegabytes / totalMegabytes * 100;
            var value = limit.EvaluationType == FreeEvaluationType.Percent ? percent : freeMegabytes;
            var unit = limit.EvaluationType == FreeEvaluationType.Percent ? "%" : " MB";
            logText = string.Format("Free {0}: {1:0} MB of {2:0} MB ({3:0.0}%)", what, freeMegabytes, totalMegabytes, percent);
            if (limit.EvaluationType == FreeEvaluationType.None)
            {
                return ResourceStatusCode.Ok;
            }
            if (value <= limit.ErrorLimit)
            {
                logText = string.Format("Error, free {0} is at or below {1}{2}. {3}", what, limit.ErrorLimit, unit, logText);
                return ResourceStatusCode.Error;
            }
            if (value <= limit.WarningLimit)
            {
                logText = string.Format("Warning, free {0} is at or below {1}{2}. {3}", what, limit.WarningLimit, unit, logText);
                return ResourceStatusCode.Warning;
            }
            return ResourceStatusCode.Ok;
        }
    }
}
