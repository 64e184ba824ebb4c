/*
 * Registers this program as a Windows service; RunInstaller(true) lets installutil find this
 * installer and run it.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TLPPService
{
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {

        public WindowsServiceInstaller()
		{
            // The account under which the service should run

			ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
			ServiceInstaller serviceInstaller = new ServiceInstaller();

			// LocalSystem needs no credentials, so Username and Password are left null.
			processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Username = null;
            processInstaller.Password = null;
			serviceInstaller.DisplayName = "MegaLog TLPP";
            serviceInstaller.Description = "ZenbeNix GmbH, MegaLog Program Suite, Module TLPP: Received data, process it and forward it to module TM.";
			// Manual start: after installation the service runs only when started explicitly.
			serviceInstaller.StartType = ServiceStartMode.Manual;
			
            // ServiceName is the key the service control manager uses.
            serviceInstaller.ServiceName = "MegaLog TLPP";

			this.Installers.Add(processInstaller);
			this.Installers.Add(serviceInstaller);
		}
    }
}
