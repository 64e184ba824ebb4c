/*
 * Starts the TLPP Windows service through ServiceBase.Run, which blocks until the service stops;
 * any exception that escapes is written to the Windows event log under the TLPPService source.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;




namespace TLPPService
{
    static class Program
    {

        /// <summary>
        /// Die Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main()
        {
            try
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new TLPP() };
                ServiceBase.Run(ServicesToRun);

            }
            catch (Exception e)
            {
                EventLog.WriteEntry("TLPPService", "General Error in TLPPService: " + e.ToString(), EventLogEntryType.Error);
            }
        }
    }
}
