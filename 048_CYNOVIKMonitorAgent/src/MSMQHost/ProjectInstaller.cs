/*
 * Lets installer tools register this program as a Windows service: InitializeComponent builds a
 * process installer with null credentials and a service installer carrying the service name, then
 * adds both to Installers.
 */
using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.MSMQHost
{
    using System.Configuration.Install;
    using System.ComponentModel;

    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil find this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller statusServiceInstaller;
        private IContainer components = null;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
{
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.statusServiceInstaller = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            // statusServiceInstaller
            this.statusServiceInstaller.Password = null;
            this.statusServiceInstaller.Username = null;
            // serviceInstaller1
            this.serviceInstaller1.ServiceName = "CYNOVIK.MonitorAgent.ServiceBusHost";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.statusServiceInstaller,
                this.serviceInstaller1});
        }
    }
}
