/*
 * Installation tools find this installer through RunInstaller(true). Its designer-built installers
 * register the service process and the service name.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.AccessControl;

namespace CYNOVIK.Service.StatusServiceWindowsHost
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
