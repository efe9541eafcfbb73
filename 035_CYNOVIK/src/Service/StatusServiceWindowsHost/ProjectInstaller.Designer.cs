namespace CYNOVIK.Service.StatusServiceWindowsHost
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    partial class ProjectInstaller
    {
        private ServiceProcessInstaller statusServiceInstaller;
        private ServiceInstaller serviceInstaller1;

        private IContainer components = null;


        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.statusServiceInstaller = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            // 
            // statusServiceInstaller
            // 
            this.statusServiceInstaller.Password = null;
            this.statusServiceInstaller.Username = null;

            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "IM.LogicAppsStatusService";


            this.Installers.AddRange(new Installer[] {
                this.statusServiceInstaller, 
                this.serviceInstaller1});

        }

        #endregion
    }
}
