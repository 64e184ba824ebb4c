/*
 * Lets installation tools that honour RunInstaller(true) register the program as a Windows service
 * that runs under the LocalSystem account and is started manually.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace TMService
{
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        public WindowsServiceInstaller()
        {
            ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // LocalSystem needs no credentials, so user name and password stay null.
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller.Username = null;
            serviceProcessInstaller.Password = null;

            serviceInstaller.DisplayName = "MegaLog TM";
            serviceInstaller.Description = "Example Vendor Ltd, MegaLog Program Suite, Module TM: Provide services requests for all TLPPs, received events from TLPPs, store events in DB and provide real time event streams for clients.";
            serviceInstaller.StartType = ServiceStartMode.Manual;

            // Name the service control manager uses to identify and start the service.
            serviceInstaller.ServiceName = "MegaLog TM";

            //
            // Add installers to collection.
            //
            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
