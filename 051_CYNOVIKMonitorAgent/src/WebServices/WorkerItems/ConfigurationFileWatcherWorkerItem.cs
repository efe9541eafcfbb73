/*
 * Defines a work item whose Run does nothing. It holds a source manager and an empty list of
 * pairings between monitored services and their web request work items. The nested struct stores
 * the pair passed to its constructor and exposes both through read-only properties. Because it is
 * a struct, copying it copies the two references, not the objects.
 */
using System.Collections.Generic;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.MonitorAgent.WebServices.Models;

namespace CYNOVIK.MonitorAgent.WebServices.WorkerItems
{
    public class ConfigurationFileWatcherWorkerItem : WorkItem
    {
        List<MonitoredServiceWebRequestWorkerItem> _webReqeustWorkers;
        SourceManager _sourceManager;

        /// <summary>
        /// The interval, user and settings go to the WorkItem base. The list starts empty, and
        /// nothing in this class adds to it.
        /// </summary>
        internal ConfigurationFileWatcherWorkerItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            WorkItemName = "ConfigurationFileWatcherWorkerItem";

            _webReqeustWorkers = new List<MonitoredServiceWebRequestWorkerItem>();

            _sourceManager = sourceManager;
        }

        protected override void Run()
        {
        }

        internal struct MonitoredServiceWebRequestWorkerItem
        {
            MonitoredService _monitoredService;
            WebRequestWorkerItem _monitoringWorkerItem;

            internal MonitoredServiceWebRequestWorkerItem(ref MonitoredService monitoredService, ref WebRequestWorkerItem monitoringWorkerItem)
            {
                _monitoredService = monitoredService;
                _monitoringWorkerItem = monitoringWorkerItem;
            }

            internal MonitoredService MonitoredService { get { return _monitoredService; } }
            internal WebRequestWorkerItem MonitoringWorkerItem { get { return _monitoringWorkerItem; } }
        }
    }
}
