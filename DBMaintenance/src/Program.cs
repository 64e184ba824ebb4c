using System.ServiceProcess;

namespace DBMaintenance
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new DBMaintenance() 
			};
            // Blocks until the service stops; requires launch by the Service Control Manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
