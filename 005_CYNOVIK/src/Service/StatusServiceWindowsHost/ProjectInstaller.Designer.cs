namespace CYNOVIK.Service.StatusServiceWindowsHost
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller statusServiceInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;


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
            this.statusServiceInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // statusServiceInstaller
            // 
            this.statusServiceInstaller.Password = null;
            this.statusServiceInstaller.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "IM.AzureAppServicesStatusService";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.statusServiceInstaller,
            this.serviceInstaller1});
            
 
        }
        #endregion
    }
}
