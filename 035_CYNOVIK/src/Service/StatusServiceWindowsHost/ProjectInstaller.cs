/*
 * Install tooling picks this installer up through RunInstaller, and its constructor registers the
 * service-process and service installers set up in the partial class.
 */
namespace CYNOVIK.Service.StatusServiceWindowsHost
{
    using System.ComponentModel;
    using System.Configuration.Install;

    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
