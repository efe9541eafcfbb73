using System.Collections.Generic;
using System.Linq;
using CYNOVIK.MonitorAgent.WebServices.Models;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;

namespace CYNOVIK.MonitorAgent.WebServices.WorkerItems
{
    /// <summary>
    /// Keeps one WebRequestWorkerItem running for each web service of the configuration that
    /// could be read; RunNow reads the settings file again and starts the workers anew.
    /// </summary>
    public class WebRequestCoordinatorWorkerItem : WorkItem
    {
        private readonly object _lock = new object();
        private readonly string _currentUser;
        private SourceManager _sourceManager;
        private IServiceSettings _settings;
        private List<WebRequestWorkerItem> _workers = new List<WebRequestWorkerItem>();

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
                if (_workers.Count == 0)
                    StartWorkers();
            }
        }

        public void RunNow()
        {
            lock (_lock)
            {
                _workers.ForEach(w => w.Stop());
                _workers.Clear();

                _sourceManager.Init();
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
