/*
 * Writes diagnostic messages to the ModuleErrors database table and to the Windows event log, each
 * filtered by its own severity level from AppProperties. logMessage is the entry point: it hands a
 * message to logToDatabase and logToEventLog when its severity is within the configured level.
 * Both sinks count messages in AppProperties counters and stop writing once a counter passes a
 * threshold derived from the level; this class only increments those counters.
 * logTLPPErrorsToDatabase stores ready-made error objects through the same database counter, and
 * initializeEventLog sets up the event source used by every event-log write.
 */
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;
using System;
using System.Threading;
using TLPPService;

namespace TMService
{
    public static class Logging
    {
        /// <summary>
        /// Event source name used for every entry; created under the System log by
        /// initializeEventLog.
        /// </summary>
        private const string sSource = "DalleTra TM";
        private const string sLog = "System";

        /// <summary>
        /// Module names are written into log text through Enum.GetName; values 0-20 belong to this
        /// service, and TLPP (100) marks messages passed on from the TLPP component, which changes
        /// the database source text.
        /// </summary>
        public enum TMModuleNames
        {
            // From "TM"
            Action = 0,
            Common = 1,
            DefinitionEventMessageList = 2,
            DefinitionHostsStatisticObject = 3,
            DESEncryption = 4,
            FilterLanguage = 5,
            FilterThreads = 6,
            Logging = 7,
            minuteTimerThread = 8,
            ProcessEvents = 9,
            Program = 10,
            RegistryOperation = 11,
            RTVSender = 12,
            ServerThreadConfig = 13,
            ServerThreadData = 14,
            ServerThreadRTV = 15,
            Tm = 16,
            TMProperties = 17,
            WindowsServiceInstaller = 18,
            EventRescue = 19,
            Core = 20,
            // From "TLPP"
            TLPP = 100
        }

        // Enumaration definitions for Log Entry Severity Indication according to Internet-Draft: http://tools.ietf.org/html/draft-ietf-syslog-transport-udp-08
        public enum SyslogSeverityTypes
        {
            /// <summary>
            /// Lower numbers are more severe; logMessage relies on this order when comparing with
            /// the configured levels, and the database writers store the number as a TinyInt.
            /// </summary>
            Emergency = 0, //System is unusable
            Alert = 1, //Action must be taken immediately
            Critical = 2, //Critical conditions
            Error = 3, //Error conditions
            Warning = 4, //Warning conditions
            Notice = 5, //Normal, but significant conditions
            Info = 6, //Informational messages
            Debug = 7 //Debug-level messages
        }

        /// <summary>
        /// Registers the event source under the System log if it is missing; creating a source
        /// usually needs administrative rights, and a failure here is ignored. The one-second pause
        /// happens only when the source was missing.
        /// </summary>
        public static void initializeEventLog()
        {
            if (!EventLog.SourceExists(sSource))
            {
                try
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }
                catch
                {
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// A message passes to a sink when its number is at most that sink's level. Example: with
        /// DebugLevelToDatabase = 4, Emergency through Warning reach the database while Notice,
        /// Info and Debug do not. Any exception from either sink is swallowed, so logging never
        /// throws to the caller.
        /// </summary>
        public static void logMessage(SyslogSeverityTypes severityType, TMModuleNames moduleNr, string logMsg)
        {
            try
            {
                if (severityType <= (SyslogSeverityTypes)(AppProperties.DebugLevelToDatabase))
                {
                    logToDatabase(severityType, moduleNr, logMsg);
                }

                if (severityType <= (SyslogSeverityTypes)(AppProperties.DebugLevelToEventLog))
                {
                    logToEventLog(severityType, moduleNr, logMsg);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Stores one message in ModuleErrors, subject to the database message counter.
        /// </summary>
        public static void logToDatabase(SyslogSeverityTypes severityType, TMModuleNames moduleNr, string logMsg)
        {
            AppProperties.LogErrorCountToDBPerMinute++;
            // The cap grows with the level: level 3 allows (3 + 1) * 75 = 300 messages. The 300th
            // is stored and also triggers one event log notice; the 301st and later are counted
            // but dropped.
            int threashold = (AppProperties.DebugLevelToDatabase + 1) * 75;

            if (AppProperties.LogErrorCountToDBPerMinute == threashold)
            {
                EventLog.WriteEntry(sSource, "Error in module Logging: Further event log entries are surpressed because of reaching threashold of " + threashold.ToString() + " messages/minute.", EventLogEntryType.Error);
            }

            if (AppProperties.LogErrorCountToDBPerMinute <= threashold)
            {
                string severityMsg = System.Enum.GetName(typeof(SyslogSeverityTypes), severityType);
                string moduleMsg = System.Enum.GetName(typeof(TMModuleNames), moduleNr);
                string eventSource = "";

                // TLPP messages get a prefix so the stored source shows they were relayed.
                if (moduleNr == TMModuleNames.TLPP)
                {
                    eventSource = "TLPP, reported thru ";
                }

                eventSource = eventSource + "TM-" + Environment.MachineName;

                // Cut to 256 characters to match the NVarChar(256) parameter; a long machine name
                // would otherwise exceed it.
                if (eventSource.Length > 256)
                {
                    eventSource = eventSource.Substring(0, 256);
                }

                string queryString = "INSERT INTO ModuleErrors (ModuleErrorSource, ModuleErrorDateTime, ModuleErrorSeverity, ModuleErrorText)" +
                    "VALUES (@ModuleErrorSource,@ModuleErrorDateTime,@ModuleErrorSeverity,@ModuleErrorText)";

                try
                {
                    using (SqlConnection conn = new SqlConnection())
                    {
                        conn.ConnectionString = AppProperties.ConnectionString;
                        conn.Open();
                        SqlCommand cmd = new SqlCommand(queryString, conn);
                        cmd.Parameters.Add("@ModuleErrorSource", SqlDbType.NVarChar, 256).Value = eventSource;
                        // The timestamp is taken here in UTC, at the moment of writing.
                        cmd.Parameters.Add("@ModuleErrorDateTime", SqlDbType.DateTime).Value = DateTime.UtcNow;
                        cmd.Parameters.Add("@ModuleErrorSeverity", SqlDbType.TinyInt).Value = (byte)severityType;
                        cmd.Parameters.Add("@ModuleErrorText", SqlDbType.NVarChar, 256).Value = severityMsg + " in module " + moduleMsg + ": " + logMsg;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch
                {
                    // A failed insert is only counted; it is neither retried nor logged elsewhere.
                    AppProperties.ErrorCountStoringEventsInDB++;
                }
            }
        }

        /// <summary>
        /// Writes one message to the event log with the same counting scheme as logToDatabase, but
        /// with its own counter and DebugLevelToEventLog; the threshold notice here is a Warning
        /// entry.
        /// </summary>
        private static void logToEventLog(SyslogSeverityTypes severityType, TMModuleNames moduleNr, string logMsg)
        {
            AppProperties.LogErrorCountToEventLogPerMinute++;
            int threashold = (AppProperties.DebugLevelToEventLog + 1) * 75;

            if (AppProperties.LogErrorCountToEventLogPerMinute == threashold)
            {
                EventLog.WriteEntry(sSource, "Error in module Logging: Further event log entries are surpressed because of reaching threashold of " + threashold.ToString() + " messages/minute.", EventLogEntryType.Warning);
            }

            if (AppProperties.LogErrorCountToEventLogPerMinute <= threashold)
            {
                string subSeverity = System.Enum.GetName(typeof(SyslogSeverityTypes), severityType);
                string subModule = System.Enum.GetName(typeof(TMModuleNames), moduleNr);

                EventLogEntryType severity;

                severity = EventLogEntryType.Information;
                int severityInt = (int)severityType;

                // Syslog severities 0-3 become Error, 4-5 Warning, 6-7 Information; any other
                // value keeps the Information default.
                switch (severityInt)
                {
                    case 0:
                        severity = EventLogEntryType.Error;
                        break;
                    case 1:
                        severity = EventLogEntryType.Error;
                        break;
                    case 2:
                        severity = EventLogEntryType.Error;
                        break;
                    case 3:
                        severity = EventLogEntryType.Error;
                        break;
                    case 4:
                        severity = EventLogEntryType.Warning;
                        break;
                    case 5:
                        severity = EventLogEntryType.Warning;
                        break;
                    case 6:
                        severity = EventLogEntryType.Information;
                        break;
                    case 7:
                        severity = EventLogEntryType.Information;
                        break;
                    default:
                        break;
                }

                EventLog.WriteEntry(sSource, subSeverity + " in module " + subModule + ": " + logMsg, severity);
            }
        }

        /// <summary>
        /// Stores a TLPP error object as given, with no severity filter and no source truncation,
        /// yet counts against the same database counter and threshold as logToDatabase.
        /// </summary>
        public static void logTLPPErrorsToDatabase(DefinitionErrorMessageList.ErrorMessageObject e)
        {
            AppProperties.LogErrorCountToDBPerMinute++;
            int threashold = (AppProperties.DebugLevelToDatabase + 1) * 75;

            if (AppProperties.LogErrorCountToDBPerMinute == threashold)
            {
                EventLog.WriteEntry(sSource, "Error in module Logging: Further event log entries are surpressed because of reaching threashold of " + threashold.ToString() + " messages/minute.", EventLogEntryType.Error);
            }

            if (AppProperties.LogErrorCountToDBPerMinute <= threashold)
            {
                string queryString = "INSERT INTO ModuleErrors (ModuleErrorSource, ModuleErrorDateTime, ModuleErrorSeverity, ModuleErrorText)" +
                    "VALUES (@ModuleErrorSource,@ModuleErrorDateTime,@ModuleErrorSeverity,@ModuleErrorText)";

                try
                {
                    using (SqlConnection conn = new SqlConnection())
                    {
                        conn.ConnectionString = AppProperties.ConnectionString;
                        conn.Open();
                        SqlCommand cmd = new SqlCommand(queryString, conn);
                        cmd.Parameters.Add("@ModuleErrorSource", SqlDbType.NVarChar, 256).Value = e.ModuleErrorSource;
                        cmd.Parameters.Add("@ModuleErrorDateTime", SqlDbType.DateTime).Value = e.ModuleErrorDateTime;
                        // The severity is cast to byte for the TinyInt column.
                        cmd.Parameters.Add("@ModuleErrorSeverity", SqlDbType.TinyInt).Value = (byte)e.ModuleErrorSeverity;
                        cmd.Parameters.Add("@ModuleErrorText", SqlDbType.NVarChar, 256).Value = e.ModuleErrorText;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch
                {
                    AppProperties.ErrorCountStoringEventsInDB++;
                }
            }
        }
    }
}
