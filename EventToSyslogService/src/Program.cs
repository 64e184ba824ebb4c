/*
 * Runs one EventToSyslogService instance under the Windows service host. If starting or running it
 * throws, the exception text goes to the event log as an Error entry.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;

namespace EventToSyslogService
{
    static class Program
    {
        /// <summary>
        /// Main entry point of the service.
        /// </summary>
        static void Main()
        {
            try
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new EventToSyslogService() };
                // Blocks until the service stops.
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("EventToSyslog", "General Error in EventToSyslogService: " + e.ToString(), EventLogEntryType.Error);
            }
        }
    }
}
