using System.ComponentModel;
using System.ServiceProcess;
using CYNOVIK.Libraries.MonitorAgents.Core;

namespace CYNOVIK.MonitorAgent.SQLHost
{
    #region Proejct Installer

    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private ServiceProcessInstaller statusServiceInstaller;
        private ServiceInstaller serviceInstaller1;
        private IContainer components = null;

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

            this.serviceInstaller1.ServiceName = "CYNOVIK.SQLMonitoringWindowsHost";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.statusServiceInstaller, this.serviceInstaller1 });
        }
    }

    #endregion

    partial class SQLHost
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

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

        #region Component Designer generated code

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
