/*
 * Builds monitoring output for the network interfaces of a WindowsServerObject: status resources,
 * upload and download chart series, and a details action. ConvertToResources marks each interface
 * from its operational status code. When an evaluation type is configured, it also passes that
 * interface's recent history to EvaluateNetworkUsage for threshold checks. GetActions declares the
 * details action, and ActionDetails answers it by looking the interface up by name and returning
 * its properties as one item. OperationalStatusNames is shared by the resource log text and the
 * details output.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
#pragma warning disable 1591
    public class NetworkHelper
    {
        /// <summary>
        /// These are power-of-ten scale factors; Megabit divides raw speeds so that fixed limits
        /// and chart values are expressed in millions of the raw unit. Terebit starts from a double
        /// literal so the product is computed in floating point instead of exceeding int range.
        /// </summary>
        public const double Megabit = 1000 * 1000;
        public const double Gigabit = 1000 * 1000 * 1000;
        public const double Terebit = 1000.0 * 1000 * 1000 * 1000;

        /// <summary>
        /// Maps operational status codes 0 to 12 to display text. Any other code makes the
        /// dictionary indexer throw KeyNotFoundException in ConvertToResources and ActionDetails.
        /// </summary>
        public static Dictionary<int, string> OperationalStatusNames = new Dictionary<int, string>
        {
            { 0, "Disconnected"},
            { 1, "Connecting"},
            { 2, "Connected"},
            { 3, "Disconnecting"},
            { 4, "Hardware Not Present"},
            { 5, "Hardware Disabled"},
            { 6, "Hardware Malfunction"},
            { 7, "Media Disconnected"},
            { 8, "Authenticating"},
            { 9, "Authentication Succeeded"},
            { 10, "Authentication Failed"},
            { 11, "Invalid Address"},
            { 12, "Credentials Required"},
        };

        #region convert to Resources / Metrics / Templates
        /// <summary>
        /// Returns a single GET action with a fixed identifier. The caller's field list is attached
        /// by reference, not copied.
        /// </summary>
        internal static List<VALRITO.Models.Generic.Mustache.Actions.Action> GetActions(List<Field> defaultFields)
        {
            var actions = new List<VALRITO.Models.Generic.Mustache.Actions.Action>();

            actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action(){ ActionId = Guid.Parse("B3F6865E-9F44-458F-AE71-C1EE2F3A20F7"), Name = "Network_Details", DisplayName = "Details", Description = "Show Network details", Method = "GET", Fields = defaultFields });

            return actions;
        }     

        internal static IEnumerable<Resource> ConvertToResources(WindowsServerObject windowsServer)
        {
            var resources = new List<Resource>();

            // Creates one resource per interface, named exactly by the interface name. That name
            // is also the key into the usage history and the name ActionDetails matches against.
            foreach (var networkUsage in windowsServer.NetworkUsage)
            {
                var name = $"{networkUsage.Name}";
                var description = string.Format($"Speed {VALRITO.Libraries.Common.Generic.Doubles.ConvertBitsToString(networkUsage.Speed, 1)}");

                // The description lists the speed, then one line per IP address, or a single N/A
                // line when the address list is null.
                if (networkUsage.IPAddresses != null)
                {
                    foreach(var ipAddress in networkUsage.IPAddresses)
                    {
                        description += string.Format($"\r\nIP-address: {ipAddress}");
                    }
                }
                else
                {
                    description += string.Format($"\r\nIP-address: N/A");
                }

                var resource = new Resource()
                {
                    ApplicationId = windowsServer.ApplicationId,
                    CategoryId = WindowsServerCategories.Network,
                    Name = name,
                    Description = description
                };

                // Code 2 is Connected. Every other status marks the resource Error, with the
                // status name as log text.
                if(networkUsage.OperationalStatus != 2)
                {
                    resource.StatusCode = ResourceStatusCode.Error;
                    resource.LogText = string.Format($"Network interface is {OperationalStatusNames[networkUsage.OperationalStatus]}");
                }

                if (windowsServer.NetworkUsageLimit.EvaluationType != FreeEvaluationType.None)
                {
                    var networkUsageHistory = new List<Models.Data.Interfaces.IStatistic>();

                    // Interfaces missing from the history dictionary are evaluated with an empty
                    // list.
                    if (windowsServer.NetworksUsageLastHistory.ContainsKey(resource.Name))
                    {
                        networkUsageHistory = windowsServer.NetworksUsageLastHistory[resource.Name].GetData();
                    }

                    // A status error takes precedence. Usage evaluation runs only for connected
                    // interfaces, so a disconnected one is never overwritten with Ok or Warning.
                    if(resource.StatusCode != ResourceStatusCode.Error)
                    {
                        string logText;
                        resource.StatusCode = EvaluateNetworkUsage(networkUsageHistory, windowsServer.NetworkUsageLimit, out logText);
                        resource.LogText = logText;
                    }
                }

                resources.Add(resource);
            }

            return resources;
        }
        #endregion convert to Resources / Metrics / Templates

        #region evaluate status
        internal static ResourceStatusCode EvaluateNetworkUsage(List<Models.Data.Interfaces.IStatistic> networkHistory, NetworkUsageLimit settings, out string logText)
        {
            // The window covers the last Duration seconds. ToList is needed because a fallback
            // sample may be added to the list below.
            var date = DateTime.UtcNow.AddSeconds(-(settings?.Duration ?? 0));
            var networkUsageCheckList = networkHistory.Where(h => h.LogDateTime > date).ToList();

            logText = "";
            var statusCode = ResourceStatusCode.Ok;

            if (settings != null)
            {                               
                // If nothing falls inside the window, the latest sample overall is used instead,
                // so a stale reading is still judged rather than returning Ok. Evaluation is
                // skipped only when the history is empty.
                if(networkUsageCheckList.Count() == 0)
                {
                    var lastLogItem = networkHistory.LastOrDefault();

                    if(lastLogItem != null)
                    {
                        networkUsageCheckList.Add(lastLogItem);
                    }
                }

                if (networkUsageCheckList.Count() > 0)
                {
                    // The newest sample in the checked set supplies the link speed used for
                    // percentage evaluation.
                    var networkMaxPossibleSpeed = ((NetworkUsageStatistic)networkUsageCheckList.Last()).Speed;
                    // Taking minimums across the window means a limit counts as exceeded only when
                    // the speed stayed above it for the whole window. Download and upload are
                    // checked separately.
                    var downloadSpeed = networkUsageCheckList.Min(h => ((NetworkUsageStatistic)h).DownloadSpeed);
                    var uploadSpeed = networkUsageCheckList.Min(h => ((NetworkUsageStatistic)h).UploadSpeed);

                    if(settings.EvaluationType == FreeEvaluationType.Fixed)
                    {
                        // Fixed limits compare speeds after dividing by Megabit. With ErrorLimit
                        // 100, a minimum download of 150,000,000 gives 150 > 100 and therefore
                        // Error, even if upload is low, because either direction is enough.
                        if((downloadSpeed / Megabit > settings.ErrorLimit || uploadSpeed / Megabit > settings.ErrorLimit))
                        {
                            logText = $"Error the network usage has been above the threshold of {VALRITO.Libraries.Common.Generic.Doubles.ConvertBitsToString(settings.ErrorLimit, 1)} for more than {settings.Duration} seconds";
                            statusCode = ResourceStatusCode.Error;
                        }
                        else if ((downloadSpeed / Megabit > settings.WarningLimit || uploadSpeed / Megabit > settings.WarningLimit))
                        {
                            logText = $"Warning the network usage has been above the threshold of {VALRITO.Libraries.Common.Generic.Doubles.ConvertBitsToString(settings.WarningLimit, 1)} for more than {settings.Duration} seconds";
                            statusCode = ResourceStatusCode.Warning;
                        }
                    }
                    else if(settings.EvaluationType == FreeEvaluationType.Percent)
                    {
                        // Percent mode compares the values from GetNetworkProcent against the same
                        // limits. Either direction above ErrorLimit gives Error; otherwise either
                        // above WarningLimit gives Warning. Any other evaluation type leaves the
                        // status at Ok.
                        var downloadSpeedProcent = PerformanceHelper.GetNetworkProcent(downloadSpeed, networkMaxPossibleSpeed);
                        var uploadSpeedProcent = PerformanceHelper.GetNetworkProcent(uploadSpeed, networkMaxPossibleSpeed);

                        if ( downloadSpeedProcent > settings.ErrorLimit || uploadSpeedProcent > settings.ErrorLimit)
                        {
                            logText = $"Error the network usage has been above the threshold of {settings.ErrorLimit} % for more than {settings.Duration} seconds";
                            statusCode = ResourceStatusCode.Error;
                        }
                        else if (downloadSpeedProcent > settings.WarningLimit || uploadSpeedProcent > settings.WarningLimit)
                        {
                            logText = $"Warning the network usage has been above the threshold of {settings.WarningLimit} % for more than {settings.Duration} seconds";
                            statusCode = ResourceStatusCode.Warning;
                        }
                    }                  
                }
            }
            else
            {
                logText = $"The settings for the Agent is not correct verify that the NetworkUsageLimit is set";
                statusCode = ResourceStatusCode.Unknown;
            }

            return statusCode;
        }
        #endregion evaluate status

        #region convert to metrics (graphs)
        internal static VALRITO.Models.Generic.Metrics.DataSet.LineDoubleDataSet ConvertUploadToLineDoubleDataSet(ref ExtendedServiceSettings _settings, List<Models.Data.Interfaces.IStatistic> history, string name)
        {
            var dataSet = new VALRITO.Models.Generic.Metrics.DataSet.LineDoubleDataSet();

            dataSet.label = $"U: {name} ";
            dataSet.data = new List<double>();

            // Each history entry must be a NetworkUsageStatistic, or the foreach cast throws.
            foreach (NetworkUsageStatistic statistic in history)
            {
                // Non-negative speeds become chart values divided by Megabit and rounded to two
                // decimals, so 2,345,678 becomes 2.35. Negative or NaN speeds become NaN, which
                // keeps the positions aligned with the history.
                if (statistic.UploadSpeed != Double.NaN && statistic.UploadSpeed >= 0)
                {
                    dataSet.data.Add(Math.Round(statistic.UploadSpeed / Megabit, 2));
                }
                else
                {
                    dataSet.data.Add(Double.NaN);
                }
            }

            return dataSet;
        }

        internal static VALRITO.Models.Generic.Metrics.DataSet.LineDoubleDataSet ConvertDownloadToLineDoubleDataSet(ref ExtendedServiceSettings _settings, List<Models.Data.Interfaces.IStatistic> history, string name)
        {
            var dataSet = new VALRITO.Models.Generic.Metrics.DataSet.LineDoubleDataSet();

            dataSet.label = $"D: {name}";
            dataSet.data = new List<double>();

            foreach (NetworkUsageStatistic statistic in history)
            {
                // Same conversion as the upload series, using DownloadSpeed.
                if (statistic.DownloadSpeed != Double.NaN && statistic.DownloadSpeed >= 0)
                {
                    dataSet.data.Add(Math.Round(statistic.DownloadSpeed / Megabit, 2));
                }
                else
                {
                    dataSet.data.Add(Double.NaN);
                }
            }

            return dataSet;
        }
        #endregion convert to metrics (graphs)

        #region actions
        internal static IEnumerable<Item> ActionDetails(string resourceName, WindowsServerObject windowsServer)
        {
            #region Step 1. Get network interface from given name
            // Uses the first interface for which Strings.Compare accepts the resource name.
            var interface1 = windowsServer.NetworkUsage.FirstOrDefault(ws => VALRITO.Libraries.Common.Generic.Strings.Compare(ws.Name, resourceName));
            #endregion Step 1. Get network interface from given name

            if (interface1 != null)
            {
                #region construct collection_json items
                var items = new List<Item>();               

                // IP addresses are wrapped as objects with an IPAddress property. A null address
                // list yields an empty list rather than null.
                var IPAddresses = new List<object>();

                if(interface1.IPAddresses != null)
                {
                    foreach(var ipAddress in interface1.IPAddresses)
                    {
                        IPAddresses.Add(new { IPAddress = ipAddress });
                    }
                }

                // Status text comes from OperationalStatusNames and throws for a code outside 0 to
                // 12. Speed is formatted through ConvertBitsToString with one decimal.
                var Statistics = new
                {
                    Status = OperationalStatusNames[interface1.OperationalStatus],
                    Speed = VALRITO.Libraries.Common.Generic.Doubles.ConvertBitsToString(interface1.Speed, 1),
                    BytesReceived = interface1.BytesReceived,
                    BytesSent = interface1.BytesSent
                };

                var Properties = new
                {
                    MACAddress = interface1.MACAddress,
                    IPAddresses = IPAddresses
                };

                var Types = new
                {
                    AdapterType = interface1.AdapterType,
                    Product = interface1.ProductName,
                    Service = interface1.ServiceName
                };

                // The result always holds exactly one item, whose data groups the interface name,
                // statistics, properties and types.
                items.Add(new Item()
                {
                    Data = new
                    {
                        Interface = interface1.Name,
                        Statistics = Statistics,
                        Properties = Properties,
                        Types = Types
                    }
                });

                return items;
                #endregion construct collection_json items
            }
            else
            {
                // An unknown name throws a plain Exception instead of returning an empty
                // collection.
                throw new Exception("Service could not be found on the server!");
            }
        }        
        #endregion actions
    }
#pragma warning restore 1591
}
