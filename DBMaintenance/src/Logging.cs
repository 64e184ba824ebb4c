/*
 * Writes log messages to two sinks, the ModuleErrors database table and the Windows event log,
 * each with its own severity threshold and its own rate limit. logMessage compares the severity
 * with DebugLevelToDatabase and DebugLevelToEventLog and forwards the message to logToDatabase,
 * logToEventLog or both. Each sink counts its calls in an AppProperties counter and stops writing
 * once the count passes (level + 1) * 20. Timer.TimerEvent sets both counters back to zero at the
 * start of each maintenance run. initializeEventLog registers the event source that every event
 * log write here uses.
 */
using System;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data;
using System.Threading;



namespace DBMaintenance
{
    class Logging
    {
        /// <summary>
        /// Event source name used for every event log entry in this class, including the
        /// suppression notices.
        /// </summary>
        static string sSource = "MegaLog DBMaintenance";
        /// <summary>
        /// Log the source is registered under when initializeEventLog has to create it.
        /// </summary>
        static string sLog = "System";


        /// <summary>
        /// Ordinal order carries meaning: Emergency is 0 and Debug is 7, so a lower value is more
        /// severe. logMessage's "&lt;=" filters and the TinyInt stored in ModuleErrors both depend
        /// on this order, so entries must not be reordered.
        /// </summary>
        public enum SyslogSeverityTypes
        {
            Emergency,
            Alert,
            Critical, 
            Error,
            Warning,
            Notice,
            Info,
            Debug,
        }

        /// <summary>
        /// Enum.GetName turns these values into the module text inside each message, so renaming a
        /// member changes the logged text.
        /// </summary>
        public enum DBMModuleNames
        {
            RegistryOperation,
            DBConfig,
            UpdateConfigTimer,
            DBMaintenance,
            MaintenanceEvents1,
            MaintenanceEventStatistics,
            MaintenanceHosts,
            MaintenanceModuleErrors,
            MaintenanceQVP,
            SQLConnect,
            Common,
            DBMaintenanceProperties,
            Logging,
            ActionExecute,
            MaintenanceEvents2,
            MaintenanceEventsExport
        }

        /// <summary>
        /// Does nothing when the source already exists. Otherwise it tries to create it, ignores
        /// any failure and then pauses for one second before returning.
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

        public static void logMessage(SyslogSeverityTypes severityType,DBMModuleNames moduleNr, string logMsg)
        {
            // The two thresholds are independent. For example, with DebugLevelToDatabase = 4
            // (Warning), Emergency through Warning reach the database, while Notice, Info and
            // Debug are dropped there but may still reach the event log.
            if (severityType <= (SyslogSeverityTypes)AppProperties.DebugLevelToDatabase)
            {
                logToDatabase(severityType, moduleNr, logMsg);
            }

            if (severityType <= (SyslogSeverityTypes)AppProperties.DebugLevelToEventLog)
            {
                logToEventLog(severityType, moduleNr, logMsg);
            }

        }

        public static void logToDatabase(SyslogSeverityTypes severityType, DBMModuleNames moduleNr,string logMsg)
        {
            // The count goes up before any check, so calls that end up suppressed, or skipped
            // because there is no connection string, still count toward the limit.
            AppProperties.LogErrorCountToDBPerMinute++;
            // Example: DebugLevelToDatabase = 3 gives a limit of (3 + 1) * 20 = 80 messages
            // between counter resets.
            Int32 loglimit = ((AppProperties.DebugLevelToDatabase + 1) * 20);
            // The "==" test writes the suppression notice exactly once, on the call that reaches
            // the limit. That call's own message is still stored because of the "<=" below. The
            // notice goes to the event log, not the database.
            if (AppProperties.LogErrorCountToDBPerMinute == loglimit)
            {
                EventLog.WriteEntry(sSource, "Error in module Logging: Further event log entries are surpressed because of reaching threashold of " + loglimit.ToString() + " messages/minute.", EventLogEntryType.Error);
            }
            
            // Messages are stored only up to the limit and only when a connection string is
            // configured.
            if (AppProperties.LogErrorCountToDBPerMinute <= loglimit && AppProperties.ConnectionString.Length != 0)
            {
                //prepare values for log message
                string strSeverityType = Enum.GetName(typeof(SyslogSeverityTypes), severityType);
                string strModuleNr = Enum.GetName(typeof(DBMModuleNames), moduleNr);

                string strModuleSource = "DBM-" + Environment.MachineName;
                // Trimmed so that the source fits the 256-character NVarChar parameter below.
                if (strModuleSource.Length > 256)
                    strModuleSource = strModuleSource.Substring(0, 256);

                string sSQL = @"INSERT INTO ModuleErrors (ModuleErrorSource, ModuleErrorDateTime, ModuleErrorSeverity, ModuleErrorText)" +
                              "VALUES (@ModuleErrorSource,@ModuleErrorDateTime,@ModuleErrorSeverity,@ModuleErrorText)";

                // Any failure to connect or insert is swallowed, so logging never throws into the
                // caller.
                try
                {
                    using (SqlConnection conn = new SqlConnection())
                    {
                        conn.ConnectionString = AppProperties.ConnectionString;
                        conn.Open();
                        SqlCommand cmd = new SqlCommand(sSQL, conn);
                        cmd.Parameters.Add("@ModuleErrorSource", SqlDbType.NVarChar, 256).Value = strModuleSource;
                        // UTC timestamp, the same clock MaintenanceModuleErrors uses for its
                        // seven-day purge.
                        cmd.Parameters.Add("@ModuleErrorDateTime", SqlDbType.DateTime).Value = DateTime.UtcNow;
                        // Stores the enum ordinal, 0 to 7.
                        cmd.Parameters.Add("@ModuleErrorSeverity", SqlDbType.TinyInt).Value = (byte)severityType;
                        // The stored text reads like "Error in module SQLConnect: <message>".
                        cmd.Parameters.Add("@ModuleErrorText", SqlDbType.NVarChar, 256).Value = strSeverityType + " in module " + strModuleNr + ": " + logMsg;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch {}
            }
        }

        private static void logToEventLog(SyslogSeverityTypes severityType, DBMModuleNames moduleNr, string logMsg)
        {
            // Same counting and limit scheme as logToDatabase, using the event log counter and
            // DebugLevelToEventLog.
            AppProperties.LogErrorCountToEventLogPerMinute++;
            Int32 loglimit = ((AppProperties.DebugLevelToEventLog + 1) * 20);
            if (AppProperties.LogErrorCountToEventLogPerMinute == loglimit)
            {
                EventLog.WriteEntry(sSource, "Error in module Logging: Further event log entries are surpressed because of reaching threashold of " + loglimit.ToString() + " messages/minute.", EventLogEntryType.Error);
            }

            // No connection string check here, so event log writes continue even when the database
            // is not configured.
            if (AppProperties.LogErrorCountToEventLogPerMinute <= loglimit)
            {
                //prepare values for log message
                string strSeverityType = Enum.GetName(typeof(SyslogSeverityTypes), severityType);
                string strModuleNr = Enum.GetName(typeof(DBMModuleNames), moduleNr);

                EventLogEntryType entryType = EventLogEntryType.Information;

                // Collapses eight syslog levels into three entry types: Emergency, Alert, Critical
                // and Error become Error; Warning and Notice become Warning; Info and Debug become
                // Information.
                switch (severityType)
                {
                    case SyslogSeverityTypes.Emergency: entryType = EventLogEntryType.Error; break;
                    case SyslogSeverityTypes.Alert: entryType = EventLogEntryType.Error; break;
                    case SyslogSeverityTypes.Critical: entryType = EventLogEntryType.Error; break;
                    case SyslogSeverityTypes.Error: entryType = EventLogEntryType.Error; break;
                    case SyslogSeverityTypes.Warning: entryType = EventLogEntryType.Warning; break;
                    case SyslogSeverityTypes.Notice: entryType = EventLogEntryType.Warning; break;
                    case SyslogSeverityTypes.Info: entryType = EventLogEntryType.Information; break;
                    case SyslogSeverityTypes.Debug: entryType = EventLogEntryType.Information; break;
                }
                
                EventLog.WriteEntry(sSource, strSeverityType + " in module " + strModuleNr + ": " + logMsg, entryType);
            }
        }


    }
}
