using System;
using System.Configuration;
using System.IO;
using System.Linq;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.MonitorAgents.Helpers;
using CYNOVIK.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;

namespace CYNOVIK.Libraries.MonitorAgents
{
    /// <summary>
    /// Core of a monitor agent: its work items and its web API. The API key is new on every
    /// start; once the host is open the connection takes the endpoint address, and README.txt and
    /// README.html beside the program show both.
    /// </summary>
    public abstract class MonitorAgentWorkItemControllerServiceCore : IMWorkItemControllerServiceCore
    {
        protected MonitorAgentWorkItemControllerServiceCore(Type serviceType, ref IServiceSettings settings)
            : base(serviceType, ref settings)
        {
            // Created before any API is built, since the APIs keep this same object.
            _apiConnection = new ApiConnection();
            _apiConnection.GenerateNewXApiKey();
        }

        public void VerifyEnvironment()
        {
            VerifyEnvironment(_settings);
        }

        /// <summary>
        /// Logs which service is starting: its name, version, environment and user.
        /// </summary>
        public void LogInformation()
        {
            LogInformation(string.Format("Starting {0} {1} (environment {2}) as {3}", _settings.ServiceName, _version, _settings.Environment, _currentUser));
        }

        public void VerifyIfSettingsFileExists(string appSettingKey = "SettingsFile")
        {
            var path = ConfigurationManager.AppSettings[appSettingKey];

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new ConfigurationErrorsException(string.Format("The settings file '{0}' named by the app setting {1} does not exist", path, appSettingKey));
        }

        /// <summary>
        /// Older agents keep the environment in the app setting Environment, newer ones in their
        /// settings file; either will do.
        /// </summary>
        internal static void VerifyEnvironment(IServiceSettings settings)
        {
            if (string.IsNullOrEmpty(settings.Environment))
                settings.Environment = ConfigurationManager.AppSettings["Environment"];

            if (string.IsNullOrEmpty(settings.Environment))
                throw new ConfigurationErrorsException("No Environment is set for the service");
        }

        protected new void StartWebServiceHost(Type serviceType, IBaseContract serviceApi)
        {
            base.StartWebServiceHost(serviceType, serviceApi);

            var connections = _webServiceHost.Description.Endpoints
                .Select(endPoint => new ApiConnection(endPoint.Address.Uri.ToString(), _apiConnection.XApiKey))
                .ToList();

            if (connections.Count > 0)
                _apiConnection.Uri = connections[0].Uri;

            SourceInformationHelper.WriteSourceInformation(_settings, _version, connections);
        }
    }
}
