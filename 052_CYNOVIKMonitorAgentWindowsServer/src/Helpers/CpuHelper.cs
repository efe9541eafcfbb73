/*
 * Turns the overall and per-core CPU figures of a WindowsServerObject into monitoring resources
 * and chart series. Both resource converters take the matching usage history and limit settings
 * and pass them to EvaluateCpuUsage. EvaluateCpuUsage returns the status code and log text that
 * are stored on each resource. ConvertToLineIntDataSet separately maps a history list to rounded
 * chart points.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
#pragma warning disable 1591
    public class CpuHelper
    {
        #region convert to Resource / metrics
        /// <summary>
        /// Always returns a one-element list, built from the overall history buffer and the overall
        /// limit.
        /// </summary>
        public static List<Resource> ConvertOverallToResources(WindowsServerObject windowsServer)
        {
            var resources = new List<Resource>();

            var resource = new Resource()
            {
                CategoryId = WindowsServerCategories.Cpu,
                ApplicationId = windowsServer.ApplicationId,
                Name = "CPU Overall",
                Description = windowsServer.ProcessorsInformation
            };

            var CpuUsageList = windowsServer.CpuUsageOverallLastHistory.GetData();
            string logText;
            resource.StatusCode = EvaluateCpuUsage(CpuUsageList, windowsServer.CpuUsageLimitOverall, out logText);
            resource.LogText = logText;
            resources.Add(resource);

            return resources;
        }

        internal static IEnumerable<Resource> ConvertCoresToResources(WindowsServerObject windowsServer)
        {
            var resources = new List<Resource>();

            // Builds one resource per core entry. The per-core history is looked up by the
            // composed "CPU {name}" string, so the history dictionary has to use that same key
            // form.
            foreach (var cpu in windowsServer.CpuUsageCores)
            {
                var resource = new Resource()
                {
                    CategoryId = WindowsServerCategories.CpuCore,
                    ApplicationId = windowsServer.ApplicationId,
                    Name = $"CPU {cpu.Name}",
                    Description = windowsServer.ProcessorsInformation
                };

                var CpuUsageList = new List<Models.Data.Interfaces.IStatistic>();

                // A core without recorded history is evaluated against an empty list. That gives
                // Ok when settings exist and Unknown when they are null.
                if (windowsServer.CpuUsageCorsHistory.ContainsKey(resource.Name))
                {
                    CpuUsageList = windowsServer.CpuUsageCorsHistory[resource.Name].GetData();
                }

                string logText;
                resource.StatusCode = EvaluateCpuUsage(CpuUsageList, windowsServer.CpuUsageLimitCores, out logText);
                resource.LogText = logText;                
                resources.Add(resource);
            }

            return resources;
        }

        internal static ResourceStatusCode EvaluateCpuUsage(List<Models.Data.Interfaces.IStatistic> cpuHistory, CpuUsageLimit settings, out string logText)
        {
            // The window starts at now minus Duration seconds. With null settings it starts at
            // now, but the result is Unknown in that case anyway.
            var date = DateTime.UtcNow.AddSeconds(-(settings?.Duration ?? 0));            
            var cpuUsageCheckList = cpuHistory.Where(h => h.LogDateTime > date);
            logText = "";
            var statusCode = ResourceStatusCode.Ok;

            if (settings != null)
            {
                if (settings.Enabled)
                {                  
                    // Disabled limits and windows with no samples leave the status at Ok with
                    // empty log text.
                    if (cpuUsageCheckList.Count() > 0)
                    {
                        // Taking the minimum raises a status only if every sample in the window
                        // exceeded the limit. With ErrorLimit 90, samples 95, 92 and 97 give a
                        // minimum of 92 and Error. One extra sample of 85 with WarningLimit 80
                        // drops the result to Warning. Each entry must be a CpuUsageStatistic, or
                        // the cast throws.
                        var usage = cpuUsageCheckList.Min(h => ((CpuUsageStatistic)h).Usage);
                        if (usage > settings.ErrorLimit)
                        {
                            logText = $"Error the cpu usage has been above the threshold of {settings.ErrorLimit} % for more than {settings.Duration} seconds";
                            statusCode = ResourceStatusCode.Error;
                        }
                        else if (usage > settings.WarningLimit)
                        {
                            logText = $"Warning the cpu usage has been above the threshold of {settings.WarningLimit} % for more than {settings.Duration} seconds";
                            statusCode = ResourceStatusCode.Warning;
                        }
                    }
                }
            }
            else
            {
                logText = $"The settings for the Agent is not correct verify that the CpuUsageLimitOverall or CpuUsageLimitCores is set";
                statusCode = ResourceStatusCode.Unknown;
            }

            return statusCode;
        }

        internal static VALRITO.Models.Generic.Metrics.DataSet.LineDoubleDataSet ConvertToLineIntDataSet(ref ExtendedServiceSettings _settings, List<Models.Data.Interfaces.IStatistic> history, string name)
        {
            var dataSet = new VALRITO.Models.Generic.Metrics.DataSet.LineDoubleDataSet();

            dataSet.label = string.Format($"{name}");
            dataSet.data = new List<double>();

            foreach (CpuUsageStatistic statistic in history)
            {
                // Non-negative usage is rounded to two decimals. Negative or NaN values fail the
                // second test and become NaN, so the series keeps one point per history entry.
                if (statistic.Usage != Double.NaN && statistic.Usage >= 0)
                {
                    dataSet.data.Add(Math.Round(statistic.Usage, 2));
                }
                else
                {
                    dataSet.data.Add(Double.NaN);
                }
            }

            return dataSet;
        }
        #endregion convert to Resource / metrics

    }
#pragma warning restore 1591
}
