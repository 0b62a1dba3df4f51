/*
 * Installer that installation tools pick up through RunInstaller(true). InitializeComponent
 * registers the service to run as LocalSystem under the name RENTERELHostService, and its
 * AfterInstall handler does nothing.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace RENTEREL.Host.Service
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
            
        }

        private void RENTERELHostServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
