using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CYNOVIK.MonitorAgent.WebServices.Models;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;

namespace CYNOVIK.MonitorAgent.WebServices.WorkerItems
{
    /// <summary>
    /// Keeps one WebRequestWorkerItem running for each web service of the configuration that
    /// could be read. When the settings file has changed since it was read (a saved
    /// configuration runs the coordinator at once), it is read again and the workers start anew.
    /// </summary>
    public class WebRequestCoordinatorWorkerItem : WorkItem
    {
        private readonly object _lock = new object();
        private readonly string _currentUser;
        private SourceManager _sourceManager;
        private IServiceSettings _settings;
        private List<WebRequestWorkerItem> _workers = new List<WebRequestWorkerItem>();
        private DateTime _settingsFileTime = DateTime.MinValue;

        internal WebRequestCoordinatorWorkerItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            WorkItemName = "WebRequestCoordinatorWorkerItem";
            _sourceManager = sourceManager;
            _currentUser = currentUser;
            _settings = settings;
        }

        protected override void Run()
        {
            lock (_lock)
            {
                DateTime settingsFileTime = File.GetLastWriteTimeUtc(((ExtendedServiceSettings)_settings).GetFilePath());
                if (_workers.Count > 0 && settingsFileTime == _settingsFileTime)
                    return;

                _workers.ForEach(w => w.Stop());
                _workers.Clear();

                _sourceManager.Init();
                _settingsFileTime = settingsFileTime;
                StartWorkers();
            }
        }

        private void StartWorkers()
        {
            foreach (MonitoredService service in _sourceManager.MonitoredServices.Where(s => !s.Error.HasError))
            {
                WebRequestWorkerItem worker = new WebRequestWorkerItem(service, ref _sourceManager, _currentUser, ref _settings);
                _workers.Add(worker);
                worker.Start(true);
            }
        }
    }
}
