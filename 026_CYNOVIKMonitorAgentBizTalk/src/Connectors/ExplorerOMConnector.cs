/*
 * Reads BizTalk applications, send ports, receive locations, send port groups and orchestrations
 * through ExplorerOM and turns them into Application and Resource data contracts. GetApplications
 * numbers the applications itself and does not use the stored dictionary. The other four methods
 * find each artifact's application by name in the dictionary given to the constructor, and skip
 * any artifact whose application is not in it. Each method opens and disposes its own catalog, so
 * each call reads a fresh snapshot. Port, location and orchestration states are mapped to Ok,
 * Degraded or Down, each with a log text.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.BizTalk.Contracts;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using Microsoft.BizTalk.ExplorerOM;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Diagnostics;

namespace CYNOVIK.MonitorAgent.BizTalk.Connectors
{
    /// <summary>
    /// Only the connection string and the shared application dictionary persist between calls; no
    /// catalog connection is kept open.
    /// </summary>
    public class ExplorerOMConnector : EvsaVelTalkConnector
    {
        private string _connectionString;
        /// <summary>
        /// This is the same dictionary object the caller passed in, not a copy, so applications the
        /// caller adds or removes after construction change which resources the Get methods report.
        /// It is keyed by ApplicationId but searched by Name.
        /// </summary>
        private Dictionary<int, Application> _applications;

        private static log4net.ILog _log = log4net.LogManager.GetLogger("IM Monitor Agent - BizTalk (ExplorerOMConnector)");

        public ExplorerOMConnector(string connectionString, ref Dictionary<int, Application> applications)
        {
            _connectionString = connectionString;
            _applications = applications;
        }

        /// <summary>
        /// Builds a new dictionary on every call. Ids are positions in the catalog's enumeration
        /// order after the system application is dropped, so they can shift if applications are
        /// added or removed between calls.
        /// </summary>
        public Dictionary<int, Application> GetApplications()
        {
            Dictionary<int, Application> applications = new Dictionary<int, Application>();

            Stopwatch sw = new Stopwatch();
            sw.Start();


            // The first timing covers constructing the catalog and setting its connection string.
            // The using block disposes the catalog even if enumeration throws.
            using (BtsCatalogExplorer catalog = new BtsCatalogExplorer { ConnectionString = _connectionString })
            {
                _log.Debug(string.Format("Start Fetching Applications time to connect {0} ms", sw.Elapsed.TotalMilliseconds));
                sw.Stop();
                // Ids start at 1 and advance only for kept applications. For example, catalog
                // order BizTalk.System, Orders, Billing gives Orders=1 and Billing=2, so keys are
                // unique and Add never meets a duplicate.
                int i = 1;
                foreach (Microsoft.BizTalk.ExplorerOM.Application omApplication in catalog.Applications.Cast<Microsoft.BizTalk.ExplorerOM.Application>())
                {
                    // The comparison ignores case, so the system application is excluded whatever
                    // its casing. The lookups in the other methods compare names case-sensitively.
                    if (string.Compare(omApplication.Name, "biztalk.system", true) != 0)
                    {
                        var application = new CYNOVIK.Libraries.Contracts.DataContracts.Application();
                        application.ApplicationId = i;
                        application.Name = omApplication.Name;
                        application.Description = omApplication.Description;
                        applications.Add(i, application);
                        i++;
                    }
                }
            }

            return applications;
        }

        /// <summary>
        /// Returns one Resource per send port whose owning application's name exactly matches an
        /// entry in _applications. Ports of other applications are dropped without logging.
        /// </summary>
        public List<CYNOVIK.Libraries.Contracts.DataContracts.Resource> GetSendPorts()
        {
            
            Stopwatch sw = new Stopwatch();
            List<CYNOVIK.Libraries.Contracts.DataContracts.Resource> sendPorts = new List<CYNOVIK.Libraries.Contracts.DataContracts.Resource>();
            sw.Start();

            using (BtsCatalogExplorer catalog = new BtsCatalogExplorer { ConnectionString = _connectionString })
            {
                _log.Debug(string.Format("Start Fetching Send Ports time to connect {0} ms", sw.Elapsed.TotalMilliseconds));
                sw.Stop();
                // A fresh stopwatch makes the second log line time only the enumeration, not the
                // connection.
                sw = new Stopwatch();
                sw.Start();
                foreach (Microsoft.BizTalk.ExplorerOM.SendPort omSendPort in catalog.SendPorts.Cast<Microsoft.BizTalk.ExplorerOM.SendPort>())
                {
                    // Linear scan of the dictionary with an ordinal, case-sensitive name match. If
                    // two entries share a name, the first one enumerated wins; null means the port
                    // is skipped.
                    var application = _applications.Where(a => a.Value.Name == omSendPort.Application.Name).Select(a => a.Value).FirstOrDefault();
                    if (application != null)
                    {
                        CYNOVIK.Libraries.Contracts.DataContracts.Resource sendPort = new Resource();
                        sendPort.Name = omSendPort.Name;
                        sendPort.Description = omSendPort.Description;
                        sendPort.ApplicationId = application.ApplicationId;
                        sendPort.CategoryId = BizTalkCategories.SendPort;

                        PortStatus sendPortStatus = omSendPort.Status;
                        // Stopped maps to Degraded, since per its log text the port still accepts
                        // new messages. Bound maps to Down, since the port is unenlisted and
                        // nothing more is queued.
                        switch (sendPortStatus)
                        {
                            case PortStatus.Stopped:
                                {
                                    sendPort.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Degraded;
                                    sendPort.LogText = "Send Port is in stopped state, stockpiling new messages and is currently not transmitting any messages in queue";
                                    break;
                                }
                            case PortStatus.Bound:
                                {
                                    sendPort.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Down;
                                    sendPort.LogText = "Send Port is unenlisted and no more messages will be queued for transmission (potentially missing work to be done)";
                                    break;
                                }
                            // Every status other than Stopped and Bound, not only Started, is
                            // reported as Ok with the text Started.
                            default:
                                {
                                    sendPort.LogText = "Started";
                                    sendPort.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Ok;
                                    break;
                                }


                        }

                        sendPorts.Add(sendPort);
                    }
                }
                // Logged inside the using block, so the time to dispose the catalog is not in this
                // measurement.
                _log.Debug(string.Format("Fetching Send Ports ended {0} ms", sw.Elapsed.TotalMilliseconds));
                sw.Stop();
            }

            return sendPorts;
        }
        /// <summary>
        /// Filters at receive-port level: the port's application must match by name, and then every
        /// receive location under that port is reported. A port with no locations contributes
        /// nothing.
        /// </summary>
        public List<CYNOVIK.Libraries.Contracts.DataContracts.Resource> GetReceiveLocations()
        {
            
            Stopwatch sw = new Stopwatch();
            List<CYNOVIK.Libraries.Contracts.DataContracts.Resource> receiveLocations = new List<CYNOVIK.Libraries.Contracts.DataContracts.Resource>();
            sw.Start();
            using (BtsCatalogExplorer catalog = new BtsCatalogExplorer { ConnectionString = _connectionString })
            {
                _log.Debug(string.Format("Start Fetching Receive location time to connect {0} ms", sw.Elapsed.TotalMilliseconds));
                sw.Stop();
                sw = new Stopwatch();
                sw.Start();
                foreach (ReceivePort omReceivePort in catalog.ReceivePorts.Cast<ReceivePort>())
                {
                    // Same name lookup as in GetSendPorts, done once per receive port rather than
                    // once per location.
                    var application = _applications.Where(a => a.Value.Name == omReceivePort.Application.Name).Select(a => a.Value).FirstOrDefault();
                    if (application != null)
                    {
                        foreach (ReceiveLocation omReceiveLocation in omReceivePort.ReceiveLocations.Cast<ReceiveLocation>())
                        {
                            CYNOVIK.Libraries.Contracts.DataContracts.Resource resource = new Resource();
                            resource.Name = omReceiveLocation.Name;
                            resource.Description = omReceiveLocation.Description;
                            resource.ApplicationId = application.ApplicationId;
                            resource.CategoryId = BizTalkCategories.ReceiveLocation;

                            // Only the Enable flag is examined: disabled gives Down and enabled
                            // gives Ok. No other location state affects the result.
                            bool active = omReceiveLocation.Enable;
                            if (active == false)
                            {
                                resource.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Down;
                                resource.LogText = "Receive location is disabled";
                            }
                            else
                            {
                                resource.LogText = "Enabled";
                                resource.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Ok;
                            }
                            receiveLocations.Add(resource);
                        }
                    }
                }
                _log.Debug(string.Format("Fetching Receive location ended {0} ms", sw.Elapsed.TotalMilliseconds));
                sw.Stop();
            }
            
            return receiveLocations;
        }
        /// <summary>
        /// Same shape as GetSendPorts, but the status mapping differs. For a group, Stopped is Down
        /// and Bound is Degraded; any other status is Ok.
        /// </summary>
        public List<CYNOVIK.Libraries.Contracts.DataContracts.Resource> GetSendPortGroups()
        {
            
            Stopwatch sw = new Stopwatch();
            List<CYNOVIK.Libraries.Contracts.DataContracts.Resource> sendPortGroups = new List<CYNOVIK.Libraries.Contracts.DataContracts.Resource>();
            sw.Start();
            using (BtsCatalogExplorer catalog = new BtsCatalogExplorer { ConnectionString = _connectionString })
            {
                _log.Debug(string.Format("Start Fetching Send Port Groups time to connect {0} ms", sw.Elapsed.TotalMilliseconds));
                sw.Stop();
                sw = new Stopwatch();
                sw.Start();
                foreach (Microsoft.BizTalk.ExplorerOM.SendPortGroup omSendPortGroup in catalog.SendPortGroups.Cast<Microsoft.BizTalk.ExplorerOM.SendPortGroup>())
                {
                    var application = _applications.Where(a => a.Value.Name == omSendPortGroup.Application.Name).Select(a => a.Value).FirstOrDefault();
                    if (application != null)
                    {
                        CYNOVIK.Libraries.Contracts.DataContracts.Resource sendPortGroup = new Resource();
                        sendPortGroup.Name = omSendPortGroup.Name;
                        sendPortGroup.Description = omSendPortGroup.Description;
                        sendPortGroup.ApplicationId = application.ApplicationId;
                        sendPortGroup.CategoryId = BizTalkCategories.SendPortGroup;

                        PortStatus sendPortGroupStatus = omSendPortGroup.Status;
                        switch (sendPortGroupStatus)
                        {
                            case PortStatus.Stopped:
                                {
                                    sendPortGroup.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Down;
                                    sendPortGroup.LogText = "Send Port Group is in stopped state";
                                    break;
                                }
                            case PortStatus.Bound:
                                {
                                    sendPortGroup.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Degraded;
                                    sendPortGroup.LogText = "Send Port Group is in bound state. Send port group is currently not transmitting any messages";
                                    break;
                                }
                            default:
                                {
                                    sendPortGroup.LogText = "Started";
                                    sendPortGroup.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Ok;
                                    break;
                                }


                        }

                        sendPortGroups.Add(sendPortGroup);
                    }
                }
                _log.Debug(string.Format("Fetching Send Port Groups ended {0} ms", sw.Elapsed.TotalMilliseconds));
                sw.Stop();
            }

            return sendPortGroups;
        }
        /// <summary>
        /// Walks the catalog's applications and takes each matched application's orchestrations.
        /// The name match is therefore done once per application instead of once per orchestration.
        /// </summary>
        public List<CYNOVIK.Libraries.Contracts.DataContracts.Resource> GetOrchestrations()
        {
            
            Stopwatch sw = new Stopwatch();
            List<CYNOVIK.Libraries.Contracts.DataContracts.Resource> orchestrations = new List<CYNOVIK.Libraries.Contracts.DataContracts.Resource>();
            sw.Start();
            using (BtsCatalogExplorer catalog = new BtsCatalogExplorer { ConnectionString = _connectionString })
            {
                _log.Debug(string.Format("Start Fetching Orchestrations time to connect {0} ms", sw.Elapsed.TotalMilliseconds));
                sw.Stop();
                sw = new Stopwatch();
                sw.Start();
                foreach (Microsoft.BizTalk.ExplorerOM.Application omApplication in catalog.Applications.Cast<Microsoft.BizTalk.ExplorerOM.Application>())
                {
                    var application = _applications.Where(a => a.Value.Name == omApplication.Name).Select(a => a.Value).FirstOrDefault();
                    if (application != null)
                    {
                        foreach (BtsOrchestration omOrchestration in omApplication.Orchestrations.Cast<BtsOrchestration>())
                        {
                            CYNOVIK.Libraries.Contracts.DataContracts.Resource orchestration = new Resource();
                            // FullName is used rather than Name, so orchestrations that share a
                            // short name in different namespaces stay distinguishable.
                            orchestration.Name = omOrchestration.FullName;
                            orchestration.Description = omOrchestration.Description;
                            orchestration.ApplicationId = application.ApplicationId;
                            orchestration.CategoryId = BizTalkCategories.Orchestration;

                            OrchestrationStatus orchestrationStatus = omOrchestration.Status;
                            // Unenlisted is Down, and Enlisted (not started) is Degraded. Every
                            // other status value is reported as Ok with the text Started.
                            switch (orchestrationStatus)
                            {
                                case OrchestrationStatus.Unenlisted:
                                    {
                                        orchestration.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Down;
                                        orchestration.LogText = "Orchestration is unenlisted";
                                        break;
                                    }
                                case OrchestrationStatus.Enlisted:
                                    {
                                        orchestration.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Degraded;
                                        orchestration.LogText = "Orchestration is enlisted. Orchestration does not currently process any messages";
                                        break;
                                    }
                                default:
                                    {
                                        orchestration.LogText = "Started";
                                        orchestration.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Ok;
                                        break;
                                    }

                            }

                            orchestrations.Add(orchestration);

                        }
                    }
                }
                _log.Debug(string.Format("Fetching Orchestrations ended {0} ms", sw.Elapsed.TotalMilliseconds));
                sw.Stop();
            }
            
            return orchestrations;
        }
    }

}
