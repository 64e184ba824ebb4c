using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;

namespace DBMaintenance
{
    /// <summary>
    /// RunInstaller(true) lets the install tool find this installer in the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        /// <summary>
        /// Registers a single service that runs as LocalSystem and is started manually, not at
        /// boot.
        /// </summary>
        public WindowsServiceInstaller()
        {
            // Instantiate Installers for process and services        
            ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // The services run under the system account        
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            // No credentials are needed for the LocalSystem account.
            serviceProcessInstaller.Username = null;
            serviceProcessInstaller.Password = null;

            // The services are started manually        
            serviceInstaller.DisplayName = "MegaLog DBMaintenance";
            serviceInstaller.Description = "ZenbeNix GmbH, MegaLog Program Suite, Module DBMaintanance: Maintain the MegaLog database and export content to txt-file based on its configuration.";
            serviceInstaller.StartType = ServiceStartMode.Manual;

            // ServiceName must equal those on ServiceBase derived classes
            serviceInstaller.ServiceName = "MegaLog DBMaintenance";

            // Add installers to collection. Order is not important           
            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
   
}
