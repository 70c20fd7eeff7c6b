/*
 * Installer found through RunInstaller by the managed install helper. It registers the agent as an
 * automatic-start Windows service running as LocalSystem.
 */
#nullable enable

using System.Configuration.Install;
using System.ServiceProcess;

namespace Check.R.UpdateAgent.Utils
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            var processInstaller = new ServiceProcessInstaller()
            {
                Account = ServiceAccount.LocalSystem
            };

            // Depending on Winmgmt makes the service control manager start WMI first, and stopping
            // WMI also stops this service.
            var serviceInstaller = new ServiceInstaller()
            {
                StartType = ServiceStartMode.Automatic,
                ServiceName = "RedCheckUpdateAgent",
                DisplayName = "RedCheck Windows Update Agent",
                Description = "RedCheck Windows Update Agent works over Windows Update component.",
                ServicesDependedOn = new []{ "Winmgmt" }
            };

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
