/*
 * Registers the service with the .NET installer tooling. RunInstaller(true) marks the class for
 * discovery, and InitializeComponent adds a process installer and a service installer named
 * CYNOVIK.MonitorAgent.MSMQHost.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.MSMQHost
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller statusServiceInstaller;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            statusServiceInstaller = new ServiceProcessInstaller();
            serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            statusServiceInstaller.Password = null;
            statusServiceInstaller.Username = null;
            serviceInstaller1.ServiceName = "CYNOVIK.MonitorAgent.MSMQHost";

            this.Installers.AddRange(new Installer[] { statusServiceInstaller, serviceInstaller1 });
        }
    }
}
