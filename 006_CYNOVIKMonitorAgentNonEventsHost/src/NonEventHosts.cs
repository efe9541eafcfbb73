using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.MonitorAgents.Core;
using CYNOVIK.MonitorAgent.NonEvents;
using CYNOVIK.MonitorAgent.NonEvents.Models;
using CYNOVIK.Libraries.ServiceApi;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.NonEventsHost
{
	/// <summary>
	/// Host for the non-event monitor agent, used both as the Windows service and from the console.
	/// </summary>
	public class NonEventHosts : MonitorAgentHostServiceBase
	{
		private IContainer components;

		public NonEventHosts() : base("CYNOVIK Monitor Agent - Non Events", typeof(ServiceApi), new ExtendedServiceSettings())
		{
			InitializeComponent();
		}

		public override void Init()
		{
			try
			{
				// Order matters: the settings file must exist and hold an environment before it is
				// read, merged into the service settings and written back, all before the web host
				// starts.
				LogInformation(String.Format("Starting up Monitor Agent {0}", _settings.ServiceName), null);
				// Verify the settings file exists
				VerifyIfSettingsFileExists("SettingsFile");
				// Verify the environment is set
				VerifyEnvironment();
				// Read from the settings file
				var settingsModel = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
				// Update the service settings to reference the settingsModel
				ExtendedServiceSettings baseSettingsModel = (ExtendedServiceSettings)_settings;
				// _settings must be an ExtendedServiceSettings, or the cast above throws and
				// startup fails through the general handler.
				settingsModel = ServiceApi.UpdateServiceSettingsFromModel(ref baseSettingsModel, settingsModel);
				ServiceApiBase.WriteToSettingsFileJson(settingsModel);
				// Start the web service host
				ServiceApi ApiService = new ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings);
				StartWebServiceHost(typeof(ServiceApi), ApiService);
			}
			catch (ConfigurationErrorsException ex)
			{
				// Errors are logged and rethrown so that the service fails to start rather than
				// running half-configured.
				LogError("Failed to start the service due to a configuration error", ex);
				throw ex;
			}
			catch (Exception ex)
			{
				LogError("Failed to start the service due to a error", ex);
				throw ex;
			}
		}

		/// <summary>
		/// Static so the console switch can change the stored environment without starting the
		/// service; other settings are read and written back unchanged.
		/// </summary>
		public static void SetEnvironment(string environment)
		{
			var settingsModel = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
			settingsModel.Environment = environment;
			ServiceApiBase.WriteToSettingsFileJson(settingsModel);
		}

		#region Component Designer generated code
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
