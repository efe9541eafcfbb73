using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WebServices.Helpers;
using CYNOVIK.MonitorAgent.WebServices.Models;
using CYNOVIK.MonitorAgent.WebServices.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.WebServices.Models.Metrics;
using VALRITO.Models.Generic.Queues;
using VALRITO.Libraries.Service.Contracts;

namespace CYNOVIK.MonitorAgent.WebServices
{
    /// <summary>
    /// Holds the agent's source: the web services read from the settings file (ConfigurationReader)
    /// as resources, whose status the web request work items set.
    /// </summary>
    public class SourceManager
    {
        private readonly ExtendedServiceSettings _settings;
        private Source _source;

        public SourceManager(ref IServiceSettings settings)
        {
            _settings = (ExtendedServiceSettings)settings;
            _settings.sourceManager = this;
            _source = NewSource();
        }

        /// <summary>
        /// The services last read from the settings file.
        /// </summary>
        public List<MonitoredService> MonitoredServices { get; private set; } = new List<MonitoredService>();

        /// <summary>
        /// The last response times of each service (by name), as the web requests measured them,
        /// and the metrics MetricsWorkerItem archives them into.
        /// </summary>
        internal Dictionary<string, FixedSizedQueue<IStatistic>> ResponseTimes { get; } = new Dictionary<string, FixedSizedQueue<IStatistic>>();

        internal Dictionary<string, ValueMetrics> ResponseTimeMetrics { get; } = new Dictionary<string, ValueMetrics>();

        internal void AddResponseTime(MonitoredService service, IStatistic statistic)
        {
            lock (ResponseTimes)
            {
                if (!ResponseTimes.ContainsKey(service.Name))
                {
                    ResponseTimes.Add(service.Name, new FixedSizedQueue<IStatistic>(120));
                    ResponseTimeMetrics.Add(service.Name, new ValueMetrics());
                }

                ResponseTimes[service.Name].Enqueue(statistic);
            }
        }

        /// <summary>
        /// Reads the settings file again into a new source.
        /// </summary>
        public void Init()
        {
            _source = NewSource();
            MonitoredServices = new List<MonitoredService>();

            var settings = _settings;
            new ConfigurationReader(_settings.ServiceName).LoadSettings(ref settings);
        }

        /// <summary>
        /// Called by ConfigurationReader with the services it read: each becomes a resource, and
        /// one whose configuration could not be read is an error until the file is mended.
        /// </summary>
        public void Init(ExtendedServiceSettings settings)
        {
            MonitoredServices = settings.MonitoredServices;

            foreach (MonitoredService service in MonitoredServices)
            {
                if (service.Resource.CategoryId == 0)
                    service.Resource.CategoryId = WebServicesCategories.WebService;

                if (service.Error.HasError)
                {
                    service.Resource.StatusCode = ResourceStatusCode.Error;
                    service.Resource.LogText = service.Error.Message;
                }
            }

            _source.Resources = MonitoredServices.Select(s => s.Resource).ToList();
        }

        public Source GetSource()
        {
            return _source;
        }

        public void SetEnvironment(string environment)
        {
            _source.Environment = environment;
        }

        public void SetServer(string server)
        {
            _source.Server = server;
        }

        public void SetVersion(string version)
        {
            _source.Version = version;
        }

        /// <summary>
        /// A fault that stops the whole configuration from being read: reported as one error
        /// resource named after the service.
        /// </summary>
        public void SetMajorError(string serviceName, string message)
        {
            _source.Resources = new List<Resource>
            {
                new Resource
                {
                    Name = serviceName,
                    CategoryId = WebServicesCategories.WebService,
                    StatusCode = ResourceStatusCode.Error,
                    LogText = message
                }
            };
        }

        private Source NewSource()
        {
            return new Source
            {
                Environment = _settings.Environment,
                Extensions = SourceExtensions.None,
                Applications = new List<Application>(),
                Categories = CategoriesHelper.CreateCategories(),
                Resources = new List<Resource>()
            };
        }
    }
}
