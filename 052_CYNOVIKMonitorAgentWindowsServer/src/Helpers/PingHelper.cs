/*
 * Queries WMI Win32_PingStatus over a ManagementScope for each address in a WindowsServerObject's
 * PingOptions and turns each returned row into a PingResponseTime, using NaN for a failed or
 * missing response time. ConvertToResources then pairs each ping option with its latest response
 * and its stored history. EvaluatePing grades that history against the option's warning and error
 * limits over a trailing time window, producing a Resource status and log text. GetStatusCodeName
 * supplies readable text for failed pings, ConvertToLineDoubleDataSet shapes a history into a
 * chart series, and IsLocalIpAddress checks whether a host resolves to this machine.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
    internal class PingHelper
    {
        /// <summary>
        /// Builds one WQL condition covering all configured addresses, so a single query returns
        /// one Win32_PingStatus row per address.
        /// </summary>
        public static List<PingResponseTime> GetPingRemote(ManagementScope scope, WindowsServerObject windowsServer)
        {
            var pingAddressArray = new List<string>();
            foreach (var po in windowsServer.PingOptions)
            {
                pingAddressArray.Add(string.Format("Address='{0}'", po.Address));
            }

            var pingOptions = "";

            // Aggregate without a seed throws on an empty sequence, so with no ping options the
            // condition stays empty and SelectQuery gets no where clause.
            if (pingAddressArray.Count > 0)
            {
                // Duplicates are dropped before joining; for example, "Address='a'", "Address='b'"
                // and "Address='a'" become "Address='a' or Address='b'".
                pingOptions = string.Format("{0}", pingAddressArray.Distinct().Aggregate((t, n) => string.Format("{0} or {1}", t, n)));
            }

            var query = new SelectQuery("Win32_PingStatus", pingOptions);

            var result = new List<PingResponseTime>();

            var searcher = new ManagementObjectSearcher(scope, query);
            foreach (var item in searcher.Get())
            {
                try
                {
                    var logRec = new PingResponseTime();
                    logRec.Address = (string)item["Address"];
                    // The record is added before its status is filled in, so if a later cast
                    // throws, the swallowed exception leaves a partly filled entry in the result;
                    // a failure on the Address cast skips the row instead.
                    result.Add(logRec);
                    if (item["StatusCode"] != null)
                    {
                        // A StatusCode of 0 means the ping succeeded; ResponseTime is copied only
                        // when WMI reports it, otherwise it keeps its default value.
                        if (item["StatusCode"] != null && (uint)item["StatusCode"] == 0)
                        {
                            if (item["ResponseTime"] != null)
                            {
                                uint responseTime = (uint)item["ResponseTime"];
                                logRec.ResponseTime = Convert.ToDouble(responseTime);
                            }

                            logRec.StatusCode = 0;
                        }
                        else
                        {
                            // NaN marks a failed ping; EvaluatePing and the chart conversion rely
                            // on this marker to tell failures from measured times.
                            logRec.ResponseTime = Double.NaN;
                            logRec.StatusCode = Convert.ToInt32(item["StatusCode"]);
                        }

                    }
                    else
                    {
                        logRec.ResponseTime = Double.NaN;
                        // -1 means WMI returned no status at all; GetStatusCodeName renders it as
                        // "-1 - Unknown".
                        logRec.StatusCode = -1;
                    }
                }
                catch
                { }

            }

            return result;
        }

        public static string GetStatusCodeName(int statusCode)
        {
            switch (statusCode)
            {
                case 0: return "Success";
                case 11001: return "Buffer Too Small";
                case 11002: return "Destination Net Unreachable";
                case 11003: return "Destination Host Unreachable";
                case 11004: return "Destination Protocol Unreachable";
                case 11005: return "Destination Port Unreachable";
                case 11006: return "No Resources";
                case 11007: return "Bad Option";
                case 11008: return "Hardware Error";
                case 11009: return "Packet Too Big";
                case 11010: return "Request Timed Out";
                case 11011: return "Bad Request";
                case 11012: return "Bad Route";
                case 11013: return "TimeToLive Expired Transit";
                case 11014: return "TimeToLive Expired Reassembly";
                case 11015: return "Parameter Problem";
                case 11016: return "Source Quench";
                case 11017: return "Option Too Big";
                case 11018: return "Bad Destination";
                case 11032: return "Negotiating IPSEC";
                case 11050: return "General Failure";
                // Codes outside the table fall through here, e.g. 42 gives "42 - Unknown".
                default: return string.Format("{0} - Unknown", statusCode);
            }
        }

        internal static List<Resource> ConvertToResources(WindowsServerObject windowsServer)
        {
            var result = new List<Resource>();
            foreach (var pingOption in windowsServer.PingOptions)
            {
                // The latest response is matched to the option by address through Strings.Compare;
                // options with no response yet produce no Resource.
                var lastPing = windowsServer.PingResponseTimes.FirstOrDefault(po => VALRITO.Libraries.Common.Generic.Strings.Compare(po.Address, pingOption.Address, true));
                if (lastPing == null)
                { continue; }

                var rsc = new Resource
                {
                    CategoryId = WindowsServerCategories.Ping,
                    ApplicationId = windowsServer.ApplicationId,
                    Name = pingOption.Name,
                };
                var history = new List<IStatistic>();
                // History is keyed by the response's address; when no entry exists, an empty list
                // is evaluated, and the fallback in EvaluatePing then finds nothing, so the result
                // is Ok.
                if (windowsServer.PingResponseTimesHistory.ContainsKey(lastPing.Address))
                {
                    history = windowsServer.PingResponseTimesHistory[lastPing.Address].GetData();
                }
                string logText;
                // The ping option itself is passed as the limit settings, so its Duration,
                // WarningLimit, ErrorLimit and Enabled values drive the grading.
                rsc.StatusCode = EvaluatePing(history, pingOption, out logText);
                rsc.LogText = logText;
                result.Add(rsc);
            }

            return result;
        }

        internal static ResourceStatusCode EvaluatePing(List<IStatistic> cpuHistory, CpuUsageLimit settings, out string logText)
        {
            // The window covers the last Duration seconds before now in UTC; if no sample falls
            // inside it, only the newest sample is judged, so stale data still yields a status.
            var since = DateTime.UtcNow.AddSeconds(-(settings.Duration));
            var filteredHistory = cpuHistory.Where(h => h.LogDateTime > since);
            if (filteredHistory.Count() == 0)
            {
                var lastElement = cpuHistory.LastOrDefault();
                if (lastElement != null)
                {
                    filteredHistory = new List<IStatistic>() { lastElement };
                }
            }

            logText = ""; // no warning or error
            var statusCode = ResourceStatusCode.Ok;
            if (settings != null)
            {
                if (settings.Enabled && filteredHistory.Count() > 0)
                {
                    // Every history item must be a PingResponseTimeStatistic, or Cast throws;
                    // failed pings (NaN) are left out of the minimum.
                    var filteredWithoutEmpty = filteredHistory.Cast<PingResponseTimeStatistic>().Where(h => !Double.IsNaN(h.ResponseTime));
                    double minResponseTime = double.NaN;
                    if (filteredWithoutEmpty.Count() > 0)
                    {
                        // Using the minimum means a limit trips only when every successful sample
                        // in the window exceeds it. For example, with samples 250, 180 and 300 ms,
                        // ErrorLimit 200 and WarningLimit 100, the minimum is 180, so the result
                        // is Warning rather than Error.
                        minResponseTime = filteredWithoutEmpty.Min(h => h.ResponseTime);
                    }
                    var lastHistoryElement = filteredHistory.Last();

                    // A failed latest ping outranks the thresholds and reports its status code
                    // text as an Error.
                    if (Double.IsNaN(((PingResponseTimeStatistic)lastHistoryElement).ResponseTime))
                    {
                        logText = MonitorAgent.WindowsServer.Helpers.PingHelper.GetStatusCodeName(((PingResponseTimeStatistic)lastHistoryElement).StatusCode);
                        statusCode = ResourceStatusCode.Error;
                    }
                    else
                    if (minResponseTime > settings.ErrorLimit)
                    {
                        logText = string.Format("Error the ping response time has been above the threshold of {0} ms for more than {1} seconds", settings.ErrorLimit, settings.Duration);
                        statusCode = ResourceStatusCode.Error;
                    }
                    else if (minResponseTime > settings.WarningLimit)
                    {
                        logText = string.Format("Warning the ping response time has been above the threshold of {0} ms for more than {1} seconds", settings.WarningLimit, settings.Duration);
                        statusCode = ResourceStatusCode.Warning;
                    }
                }
            }
            else
            {
                logText = "The settings for the Agent is not correct verify that the PingOptions is set";
                statusCode = ResourceStatusCode.Unknown;
            }
            return statusCode;

        }

        /// <summary>
        /// Determines whether the specified host is local ip address.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <returns></returns>
        public static bool IsLocalIpAddress(string host)
        {
            // Any DNS failure is caught and treated as not local.
            try
            {
                // get host IP addresses
                IPAddress[] hostIPs = Dns.GetHostAddresses(host);
                // get local IP addresses
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                // test if any host IP equals to any local IP or to localhost
                foreach (IPAddress hostIP in hostIPs)
                {
                    // is localhost
                    if (IPAddress.IsLoopback(hostIP)) return true;
                    // is local address
                    foreach (IPAddress localIP in localIPs)
                    {
                        if (hostIP.Equals(localIP)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Produces one data point per history item, in history order, labelled with the given
        /// name; each response time is rounded to one decimal, e.g. 12.345 becomes 12.3.
        /// </summary>
        internal static VALRITO.Models.Generic.Metrics.DataSet.LineDoubleDataSet ConvertToLineDoubleDataSet(ref MonitorAgent.WindowsServer.Models.ExtendedServiceSettings settings, List<IStatistic> history, string name)
        {
            var result = new VALRITO.Models.Generic.Metrics.DataSet.LineDoubleDataSet();
            result.label = String.Format("{0}", name);
            result.data = new List<double>();
            // The foreach casts each item to PingResponseTimeStatistic and throws
            // InvalidCastException for any other statistic type.
            foreach (PingResponseTimeStatistic item in history)
            {
                if (item.ResponseTime != double.NaN)
                {
                    result.data.Add(Math.Round(item.ResponseTime, 1));
                }
                else
                {
                    result.data.Add(Double.NaN);
                }
            }

            return result;
        }
    }
}
