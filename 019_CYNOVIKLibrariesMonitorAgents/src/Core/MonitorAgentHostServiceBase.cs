/*
 * Runs a monitor agent as a Windows service and hands hosting, stopping and logging to a private
 * HostCore that is built in the constructor. OnStart calls the subclass's Init, where the subclass
 * builds its API and can pass it to StartWebServiceHost. OnStop closes the web host and then stops
 * the work items.
 */
using System;
using System.ServiceProcess;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Models;
using VALRITO.Models.Generic.Diagnostics;

namespace CYNOVIK.Libraries.MonitorAgents.Core
{
    /// <summary>
    /// Windows service of a monitor agent whose Init builds its API. It hosts, logs and checks
    /// through a MonitorAgentWorkItemControllerServiceCore of its own.
    /// </summary>
    public abstract class MonitorAgentHostServiceBase : ServiceBase
    {
        protected IServiceSettings _settings;

        protected string _version;

        protected ApiConnection _apiConnection;

        protected string _currentUser;

        /// <summary>
        /// A class can have only one base class, and this one already derives from ServiceBase, so
        /// the controller core is held as a member instead.
        /// </summary>
        private readonly HostCore _core;

        protected MonitorAgentHostServiceBase(string serviceName, Type serviceApiType)
            : this(serviceName, serviceApiType, new ServiceSettings())
        {
        }

        protected MonitorAgentHostServiceBase(string serviceName, Type serviceApiType, IServiceSettings settings)
        {
            ServiceName = serviceName;
            settings.ServiceName = serviceName;
            _settings = settings;

            // The settings go down by ref, so _settings holds whatever the core's bases leave
            // there; the version, user and connection are copied once, after that constructor has
            // set them.
            _core = new HostCore(serviceApiType, ref _settings);
            _version = _core.Version;
            _currentUser = _core.CurrentUser;
            _apiConnection = _core.ApiConnection;
        }

        public abstract void Init();

        protected override void OnStart(string[] args)
        {
            Init();
        }

        protected override void OnStop()
        {
            _core.Stop();
        }

        protected void StartWebServiceHost(Type serviceType, IBaseContract serviceApi)
        {
            // Runs the monitor agent core's version, which also sets the API connection's Uri to
            // the first endpoint and writes the README files.
            _core.Start(serviceType, serviceApi);
        }

        public void VerifyIfSettingsFileExists(string appSettingKey = "SettingsFile")
        {
            _core.VerifyIfSettingsFileExists(appSettingKey);
        }

        public void VerifyEnvironment()
        {
            // Fills an empty Environment from the app setting Environment and throws
            // ConfigurationErrorsException if it is still empty.
            MonitorAgentWorkItemControllerServiceCore.VerifyEnvironment(_settings);
        }

        public void Log(string message, LogLevel level = LogLevel.Information)
        {
            _core.Log(message, level);
        }

        public void LogDebug(string message, Exception exception = null)
        {
            _core.LogDebug(message, exception);
        }

        public void LogInformation(string message, Exception exception = null)
        {
            _core.LogInformation(message, exception);
        }

        public void LogError(string message, Exception exception = null)
        {
            _core.LogError(message, exception);
        }

        /// <summary>
        /// Deriving from the core gives access to its protected members; the members below expose
        /// them to the outer service.
        /// </summary>
        private sealed class HostCore : MonitorAgentWorkItemControllerServiceCore
        {
            public HostCore(Type serviceApiType, ref IServiceSettings settings)
                : base(serviceApiType, ref settings)
            {
            }

            public string Version => _version;

            public string CurrentUser => _currentUser;

            public ApiConnection ApiConnection => _apiConnection;

            public void Start(Type serviceType, IBaseContract serviceApi)
            {
                StartWebServiceHost(serviceType, serviceApi);
            }

            public void Stop()
            {
                // The null check lets Stop run when Init never opened a host, and also lets it run
                // a second time.
                if (_webServiceHost != null)
                {
                    _webServiceHost.Close();
                    _webServiceHost = null;
                }

                workItemController.StopAll();
            }
        }
    }
}
