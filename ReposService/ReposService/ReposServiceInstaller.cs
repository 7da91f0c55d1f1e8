/*
 * Registers the service with Windows under the name "ReposService", which must match the
 * ServiceName that ReposService sets. RunInstaller(true) lets installer tools find this class.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace ReposService
{
    [System.ComponentModel.RunInstaller(true)]
    public class ReposServiceInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ReposServiceInstaller()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();
            serviceInstaller1.ServiceName = "ReposService";

            Installers.Add(serviceProcessInstaller1);
            Installers.Add(serviceInstaller1);
        }
    }
}
