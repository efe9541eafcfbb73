/*
 * Windows service host for the File Folder agent. The constructor takes the debug flag and the
 * environment from the settings file. Init then checks the settings file and the environment,
 * upgrades the settings, and starts the web service with the agent's API object.
 */
using System;
using CYNOVIK.Libraries.MonitorAgents.Core;
using CYNOVIK.Libraries.ServiceApi;
using IBaseContract = CYNOVIK.Libraries.Contracts.ServiceContracts.IBaseContract;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using SettingsModel = CYNOVIK.MonitorAgent.FileFolder.Models.Settings.SettingsModel;

namespace CYNOVIK.MonitorAgent.FileFolderHost
{
    /// <summary>
    /// The File Folder agent's Windows service, shaped like the Log File Events host: it brings
    /// the settings file to the latest version and serves the agent's API.
    /// </summary>
    public class FileFolderHost : MonitorAgentHostServiceBase
    {
        public FileFolderHost() : base("File Folder", typeof(FileFolder.ServiceApi),
            new ExtendedServiceSettings
            {
                EnableDebugOutput = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>().Debug,
                Environment = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>().Environment
            })
        {
        }

        public override void Init()
        {
            try
            {
                LogInformation($"Starting up Monitor Agent {_settings.ServiceName}");

                this.VerifyIfSettingsFileExists("SettingsFile");
                this.VerifyEnvironment();

                var setting = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
                var versionBefore = setting.Version;
                // The file is rewritten only when the upgrade changed the version, so a settings
                // file that is already current is left untouched.
                setting = FileFolder.ServiceApi.RefreashToLatestVersion(setting);
                if (versionBefore != setting.Version)
                    ServiceApiBase.WriteToSettingsFileJson<SettingsModel>(setting);

                // The API object receives the host's connection and settings by reference.
                FileFolder.ServiceApi fileFolderApi = new FileFolder.ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings);

                StartWebServiceHost(typeof(FileFolder.ServiceApi), fileFolderApi as IBaseContract);
            }
            catch (Exception e)
            {
                LogError("Failed to start the service due to a error", e);
                // The exception is rethrown after logging so that the service start fails instead
                // of running without its API.
                throw;
            }
        }
    }
}
