/*
 * Runs the TM Windows service by handing a single TM instance to the service control manager.
 */
using System;
using Messages;
using System.ServiceProcess;

namespace TMService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {

            try
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new TM() };
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception ex)
            {
                // Any exception from building the service or from Run is written to the Windows
                // event log under the source TMService, so it does not escape Main.
                System.Diagnostics.EventLog.WriteEntry("TMService", "General Error in TMService: " + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
        }

        
    }
}
