/*
 * A periodic work item that rebuilds the Mule resource snapshot held in a shared MuleObject on
 * each run. It asks a management helper for the applications, then for each application's
 * endpoints, flows and connectors. It records each of these as a Resource marked Ok or Error, plus
 * one fixed server entry. Updating is set true while the lists are rebuilt and false afterwards.
 * UpdateMule swaps in a new MuleObject and resets the polling interval.
 */
using log4net;
using VALRITO.Libraries.Common.Time;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.Mule.Helpers;
using CYNOVIK.MonitorAgent.Mule.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CYNOVIK.MonitorAgent.Mule.WorkerItems
{
    public class MuleWorkerItem : WorkItem
    {
        /// <summary>
        /// The object whose lists each Run replaces and fills; swapped by UpdateMule.
        /// </summary>
        private MuleObject mule;
        private static readonly ILog log = LogManager.GetLogger("IM Monitor Agent - Mule (MuleWorkerItem)");

        #region Constructor

        /// <summary>
        /// Keeps the passed MuleObject reference and hands interval, user and settings to the base
        /// work item with a null final argument.
        /// </summary>
        internal MuleWorkerItem(ref MuleObject mule, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings, null)
        {
            this.mule = mule;
            this.WorkItemName = "MuleWorkerItem";
        }

        #endregion

        #region Public Methods

        protected override void Run()
        {
            // A fresh GUID per run prefixes this run's log lines so they can be matched up.
            Guid Operation = Guid.NewGuid();

            // Updating is reset after the try/catch, so it returns to false even when the run
            // fails with a caught exception.
            mule.Updating = true;
            try
            {
                Stopwatch myWatch = new Stopwatch();
                myWatch.Start();

                // New lists are assigned rather than cleared, so holders of the previous lists
                // keep the old contents. If a run fails partway, the new lists keep only what was
                // added before the failure.
                mule.Servers = new List<Resource>();
                mule.ResourceApplications = new List<Resource>();
                mule.Applications = new List<CYNOVIK.Libraries.Contracts.DataContracts.Application>();

                mule.EndPoints = new List<Resource>();
                mule.Connectors = new List<Resource>();
                mule.Flows = new List<Resource>();

                // The helper is built per run with this run's id and the current MuleObject.
                MuleManagementHelper muleManager = new MuleManagementHelper(Operation, mule);

                //add up dummy server for pause purpose impact
                mule.Servers.Add(new Resource()
                {
                    ApplicationId = 0,
                    CategoryId = MuleCategories.Server,
                    Name = mule.Name, //resource or instance name
                    Description = "Mule Instance",
                    StatusCode = ResourceStatusCode.Ok,
                });

                var applications = muleManager.GetApplications();
                log.Debug(string.Format("{0} Found {1} applications", Operation, applications.Count));
                

                // Ids start at applicationIdOffset and rise by one per application, and each
                // application's child resources share its id. For example, offset 100 with three
                // applications gives 100, 101 and 102. The server entry uses 0.
                int id = mule.applicationIdOffset;
                ResourceStatusCode status;
                string logtext;

                foreach (var app in applications)
                {
                    // Status is reset per application; only Stopped equal to true yields Error
                    // with "Stopped".
                    status = ResourceStatusCode.Ok;
                    logtext = string.Empty;
                    if (app.Stopped == true)
                    {
                        status = ResourceStatusCode.Error;
                        logtext = "Stopped";
                    }

                    // The Application name is prefixed with the instance name, e.g.
                    // "mule1/orders", while its Resource name is the bare application name.
                    mule.Applications.Add(new CYNOVIK.Libraries.Contracts.DataContracts.Application()
                    {
                        ApplicationId = id,
                        Name = string.Format("{0}/{1}", mule.Name, app.Name),
                        Description = "",
                    });

                    mule.ResourceApplications.Add(new Resource()
                    {
                        ApplicationId = id,  //application id
                        CategoryId = MuleCategories.Application,
                        Name = string.Format("{0}", app.Name),
                        Description = "Application name",
                        LogText = logtext,
                        StatusCode = status
                    });

                    // An endpoint is Error with "Disconnected" only when Connected equals false;
                    // any other value gives Ok.
                    var endpoints = muleManager.GetEndPoints(app.Name);

                    foreach (var endpoint in endpoints)
                    {
                        // Both status and logtext are set in each branch, so values from the
                        // application or a previous child do not carry over.
                        logtext = string.Empty;
                        if (endpoint.Connected == false)
                        {
                            status = ResourceStatusCode.Error;
                            logtext = "Disconnected";
                        }
                        else
                        {
                            status = ResourceStatusCode.Ok;
                        }
                        mule.EndPoints.Add(new Resource()
                        {
                            ApplicationId = id,  //application id
                            CategoryId = MuleCategories.EndPoint,
                            Name = endpoint.Name,
                            Description = "EndPoint name",
                            LogText = logtext,
                            StatusCode = status
                        });
                    }

                    // Flows are always recorded as Ok with empty log text; no state of the flow is
                    // read.
                    var flows = muleManager.GetFlows(app.Name);
                    foreach (var flow in flows)
                    {
                        logtext = string.Empty;
                        status = ResourceStatusCode.Ok;
                        mule.Flows.Add(new Resource()
                        {
                            ApplicationId = id,  //application id
                            CategoryId = MuleCategories.Flow,
                            Name = flow.Name,
                            Description = "",
                            LogText = logtext,
                            StatusCode = status
                        });
                    }

                    // Connectors follow the endpoint rule, using Started: false gives Error with
                    // "Stopped".
                    var connectors = muleManager.GetConnectors(app.Name);
                    foreach (var connector in connectors)
                    {
                        logtext = string.Empty;
                        if (connector.Started == false)
                        {
                            status = ResourceStatusCode.Error;
                            logtext = "Stopped";
                        }
                        else
                        {
                            status = ResourceStatusCode.Ok;
                        }
                        mule.Connectors.Add(new Resource()
                        {
                            ApplicationId = id,  //application id
                            CategoryId = MuleCategories.Connector,
                            Name = connector.Name,
                            Description = "Connector name",
                            LogText = logtext,
                            StatusCode = status
                        });
                    }

                    // The id advances only after all of this application's children are recorded.
                    id++;
                }
                // Elapsed is read before Stop, covering everything from list creation through the
                // last helper call.
                log.Debug(string.Format("{0} Time used to get resources status {1} ms", Operation, myWatch.Elapsed.TotalMilliseconds));
                myWatch.Stop();
            }
            catch (Exception e)
            {
                // The failure goes both to this class's log4net logger and to the base class's
                // LogError.
                log.Error(string.Format("{0} Exception = {1}", Operation, e));
                LogError("Run(), Failed to get resource status, ", e);
            }
            mule.Updating = false;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// The next Run reads the new object. Its PollingInterval in seconds becomes the work item
        /// interval in milliseconds, e.g. 30 becomes 30000.
        /// </summary>
        internal void UpdateMule(MuleObject mule)
        {
            this.mule = mule;
            UpdateInterval(TimeHelper.SecondsToMilliseconds(mule.PollingInterval));
        }

        #endregion
    }
}
