/*
 * Writes the service's own diagnostics to the Windows System event log under the EventToSyslog
 * source. initializeEventLog registers that source if it is missing, and logMessage turns a
 * syslog-style severity and a module name into a formatted entry of the matching event-log type.
 */
using System;

namespace EventToSyslogService
{
    class Logging
    {
        public enum SyslogSeverityTypes
        {
                 /// <summary>
                 /// Declared in syslog severity order, so the implicit values 0 to 7 match the
                 /// standard syslog codes, Emergency 0 through Debug 7.
                 /// </summary>
                 Emergency,
                 Alert,
                 Critical,
                 Error,
                 Warning,
                 Notice,
                 Info,
                 Debug
        }

        public enum ETSSModuleNames
        {
            AppProperties,
            DefinitionEventRFC5424,
            EventThreadCollector,
            EventToSyslogService,
            Logging,
            OneMinuteTimer,
            RegistryOperation,
            SyslogSender
        }

        private static string sSource = "EventToSyslog";
        private static string sLog = "System";

        public static void initializeEventLog()
        {
            // Nothing happens when the source already exists; otherwise any exception from
            // CreateEventSource is swallowed, and the one-second sleep runs whether or not
            // creation succeeded.
            if (!System.Diagnostics.EventLog.SourceExists(sSource))
            {
                try
                {
                    System.Diagnostics.EventLog.CreateEventSource(sSource, sLog);
                }
                catch { }

                System.Threading.Thread.Sleep(1000);
            }
        }

        public static void logMessage(SyslogSeverityTypes severityType, ETSSModuleNames moduleNr, string logMsg)
        {
            string typeString = Enum.GetName(typeof(SyslogSeverityTypes), severityType);
            string moduleString = Enum.GetName(typeof(ETSSModuleNames), moduleNr);
            System.Diagnostics.EventLogEntryType logType = System.Diagnostics.EventLogEntryType.Information;
            // Maps eight levels onto three entry types: Emergency through Error become Error,
            // Warning and Notice become Warning, Info and Debug become Information; a value
            // outside the enum keeps the Information default.
            switch (severityType)
            {
                case SyslogSeverityTypes.Emergency: logType = System.Diagnostics.EventLogEntryType.Error; break;
                case SyslogSeverityTypes.Alert: logType = System.Diagnostics.EventLogEntryType.Error; break;
                case SyslogSeverityTypes.Critical: logType = System.Diagnostics.EventLogEntryType.Error; break;
                case SyslogSeverityTypes.Error: logType = System.Diagnostics.EventLogEntryType.Error; break;
                case SyslogSeverityTypes.Warning: logType = System.Diagnostics.EventLogEntryType.Warning; break;
                case SyslogSeverityTypes.Notice: logType = System.Diagnostics.EventLogEntryType.Warning; break;
                case SyslogSeverityTypes.Info: logType = System.Diagnostics.EventLogEntryType.Information; break;
                case SyslogSeverityTypes.Debug: logType = System.Diagnostics.EventLogEntryType.Information; break;
            }
            // Entry text reads like "Info in module OneMinuteTimer: Update timer thread started.";
            // an undefined enum value gives a null name, which concatenates as empty text.
            System.Diagnostics.EventLog.WriteEntry(sSource, typeString + " in module " + moduleString + ": " + logMsg, logType);
        }

    }
}
