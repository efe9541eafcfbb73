/*
 * Describes how the Windows service is installed: RunInstaller lets installation tools find this
 * class, whose designer method sets an automatic, delayed-start service and hands a process
 * installer and service installer to Installers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.NonEventsHost
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private ServiceController serviceController1;

		private ServiceProcessInstaller serviceProcessInstaller1;

		private ServiceInstaller IMMonitorAgentNonEvents;

		private IContainer components = null;

		// Constructor.
		public ProjectInstaller()
		{
			// Installer entries exist only after this call; the service name set there matches the
			// host's.
			InitializeComponent();
		}

		#region Component Designer generated code
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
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
			serviceController1 = new ServiceController();
			serviceProcessInstaller1 = new ServiceProcessInstaller();
			IMMonitorAgentNonEvents = new ServiceInstaller();
			serviceController1.ServiceName = "CYNOVIK.Monitor.Agent.NonEvents.WinServiceHost";
			serviceProcessInstaller1.Password = null;
			serviceProcessInstaller1.Username = null;
			IMMonitorAgentNonEvents.DelayedAutoStart = true;
			IMMonitorAgentNonEvents.StartType = ServiceStartMode.Automatic;
			IMMonitorAgentNonEvents.ServiceName = "CYNOVIK Monitor Agent - Non Events";
			Installers.AddRange(new Installer[2] { serviceProcessInstaller1, IMMonitorAgentNonEvents });
		}
		#endregion
	}
}
