using System;

namespace EventToSyslogService
{
    class Logging
    {
        public enum SyslogSeverityTypes
        {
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
            switch ((int)severityType)
            {
                case 0: logType = System.Diagnostics.EventLogEntryType.Error; break;
                case 1: logType = System.Diagnostics.EventLogEntryType.Error; break;
                case 2: logType = System.Diagnostics.EventLogEntryType.Error; break;
                case 3: logType = System.Diagnostics.EventLogEntryType.Error; break;
                case 4: logType = System.Diagnostics.EventLogEntryType.Warning; break;
                case 5: logType = System.Diagnostics.EventLogEntryType.Warning; break;
                case 6: logType = System.Diagnostics.EventLogEntryType.Information; break;
                case 7: logType = System.Diagnostics.EventLogEntryType.Information; break;
            }
            System.Diagnostics.EventLog.WriteEntry(sSource, typeString + " in module " + moduleString + ": " + logMsg, logType);
        }

    }
}
