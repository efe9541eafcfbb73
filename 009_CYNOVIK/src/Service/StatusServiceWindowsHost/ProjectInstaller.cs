/*
 * Describes to the install tools one Windows service: its name, display name and description, plus
 * a process installer with no preset credentials.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace CYNOVIK.Service.StatusServiceWindowsHost
{
	/// <summary>
	/// This attribute makes installutil run this installer.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private IContainer components;
		private ServiceProcessInstaller statusServiceInstaller;
		private ServiceInstaller serviceInstaller1;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
            {
                components.Dispose();
            }

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.statusServiceInstaller = new ServiceProcessInstaller();
			this.serviceInstaller1 = new ServiceInstaller();
            
			this.statusServiceInstaller.Password = null;
			this.statusServiceInstaller.Username = null;
			this.serviceInstaller1.Description = "Integration Manager service to get status of defined performance counters.";
			this.serviceInstaller1.DisplayName = "IM Performance Counter Status Service";
			this.serviceInstaller1.ServiceName = "IM.PerformanceCounterStatusService";

            this.Installers.AddRange(new Installer[] { this.statusServiceInstaller, this.serviceInstaller1 });
            
        }
	}
}
