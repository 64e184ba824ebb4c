using System;
using System.Diagnostics;

namespace TLPPService
{
    /// <summary>
    /// Defines self-logging functions for use by DalleTra TLPP applications.
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// Event log that the per-TLPP event source is registered under when it has to be created.
        /// </summary>
        private const string sLog = "System";

        /// <summary>
        /// Registers the event source "DalleTra TLPP" plus TLPPId in five digits; TLPPId 42 gives
        /// "DalleTra TLPP00042". TLPPId must already be read, because every write in this class
        /// builds the same name.
        /// </summary>
        public static void initializeEventLog()
        {
            if (!EventLog.SourceExists("DalleTra TLPP" + TLPPProperties.TLPPId.ToString("D5")))
            {
                try
                {
                    // A failure to create the source is ignored; logMessage swallows any exception
                    // from later writes.
                    EventLog.CreateEventSource("DalleTra TLPP" + TLPPProperties.TLPPId.ToString("D5"), sLog);
                }
                catch
                { }
                // The one second pause happens only on the path where the source did not exist
                // yet.
                System.Threading.Thread.Sleep(1000);
            }
        }
        
        /// <summary>
        /// Lower severity numbers are more severe, so a level passes its own severity and
        /// everything more severe: level 0 passes only Emergency, level 7 passes all. Each sink is
        /// checked on its own, and any exception is swallowed so logging never throws into the
        /// caller.
        /// </summary>
        public static void logMessage(SyslogSeverityTypes severityType, TLPPModuleNames moduleNr, string logMsg)
        {
            try
            {
                if ((short)severityType <= TLPPProperties.DebugLevelToDatabase) logToDatabase(severityType, moduleNr, logMsg);                
                
                if ((short)severityType <= TLPPProperties.DebugLevelToEventLog) logToEventLog(severityType, moduleNr, logMsg);
            }
            catch
            {
                
            }
        }

        public static void logToDatabase(SyslogSeverityTypes severityType, TLPPModuleNames moduleNr, string logMsg)
        {
            // Check if number of events are not too high to debug it from TLPPServices itself
            TLPPProperties.LogErrorCountToDBPerMinute++;
            // Every call is counted, including dropped ones. With DebugLevelToDatabase 3 the
            // threshold is (3+1)*75 = 300: calls 1 to 300 are buffered, and from 301 on nothing is
            // buffered until the counter is reset.
            int thresholdSevMessagesDB = (TLPPProperties.DebugLevelToDatabase + 1) * 75;
            // Equality, not >=, so the suppression notice is written once per counter cycle. It
            // goes straight to EventLog, so it bypasses the event log level and threshold.
            if (TLPPProperties.LogErrorCountToDBPerMinute == (thresholdSevMessagesDB))
            {
                // generate final message
                EventLog.WriteEntry("DalleTra TLPP" + TLPPProperties.TLPPId.ToString("D5"),
                        "Error in module Logging: Further event log entries are surpressed because of reaching threashold of " + thresholdSevMessagesDB.ToString() + " messages/minute.",
                        EventLogEntryType.Error);
            }

            // if /DebugToDatabase, write event to cyclicBufferErrorMessages and send it to TLPPService/TM to store in in database
            if (TLPPProperties.LogErrorCountToDBPerMinute <= thresholdSevMessagesDB)
            {
                // Caps the buffer at 8192 entries; beyond that the message is dropped and reported
                // to the event log instead.
                if (TLPPProperties.ErrorMessagesBuffer.Count < 8192)
                {
                    // The severity is stored as its number; the text reads "<severity> in module
                    // <module>: <message>".
                    TLPPProperties.ErrorMessagesBuffer.AddMessage("TLPP" + TLPPProperties.TLPPId.ToString("D5"), DateTime.UtcNow,
                        (short)Convert.ToInt32(severityType), Enum.GetName(typeof(SyslogSeverityTypes), severityType) + " in module " +
                            Enum.GetName(typeof(TLPPModuleNames), moduleNr) + ": " + logMsg);
                }
                else
                {
                    // Called directly, so this skips the DebugLevelToEventLog check but still
                    // counts against the event log threshold.
                    logToEventLog(SyslogSeverityTypes.Error, TLPPModuleNames.Logging, "Error, ErrorMessagesBuffer is full, error can not be forwared to TM to store in DB!");
                }
            }            
        }

        /// <summary>
        /// Same counting scheme as logToDatabase with its own counter; with DebugLevelToEventLog 2
        /// the threshold is (2+1)*75 = 225 entries.
        /// </summary>
        private static void logToEventLog(SyslogSeverityTypes severityType, TLPPModuleNames moduleNr, string logMsg)
        {
            // Check if number of events are not too high to debug it from TLPPServices itself
            TLPPProperties.LogErrorCountToEventLogPerMinute++;
            int thresholdSevMessagesEventLog = (TLPPProperties.DebugLevelToEventLog + 1) * 75;
            if (TLPPProperties.LogErrorCountToEventLogPerMinute == (thresholdSevMessagesEventLog))
            {
                // generate final message
                EventLog.WriteEntry("DalleTra TLPP" + TLPPProperties.TLPPId.ToString("D5"),
                        "Error in module Logging: Further event log entries are surpressed because of reaching threashold of " + thresholdSevMessagesEventLog.ToString() + " messages/minute.",
                        EventLogEntryType.Warning);
            }

            // if /DebugToEventLog, print message to event log
            if (TLPPProperties.LogErrorCountToEventLogPerMinute <= thresholdSevMessagesEventLog)
            {
                // Enum.GetName returns null for an undefined value, which concatenates as empty
                // text.
                string severityTypeStr = Enum.GetName(typeof(SyslogSeverityTypes), severityType);
                string moduleNrStr = Enum.GetName(typeof(TLPPModuleNames), moduleNr);

                // Write entry     
                EventLogEntryType eType = EventLogEntryType.Information;
                // Maps the eight syslog severities onto three event log entry types; an undefined
                // value stays Information.
                switch (severityType)
                {
                    case SyslogSeverityTypes.Emergency: eType = EventLogEntryType.Error; break;
                    case SyslogSeverityTypes.Alert: eType = EventLogEntryType.Error; break;
                    case SyslogSeverityTypes.Critical: eType = EventLogEntryType.Error; break;
                    case SyslogSeverityTypes.Error: eType = EventLogEntryType.Error; break;
                    case SyslogSeverityTypes.Warning: eType = EventLogEntryType.Warning; break;
                    case SyslogSeverityTypes.Notice: eType = EventLogEntryType.Warning; break;
                    case SyslogSeverityTypes.Info: eType = EventLogEntryType.Information; break;
                    case SyslogSeverityTypes.Debug: eType = EventLogEntryType.Information; break;
                }

                EventLog.WriteEntry("DalleTra TLPP" + TLPPProperties.TLPPId.ToString("D5"),
                    severityTypeStr + " in module " + moduleNrStr + ": " + logMsg,
                    eType);
            }
        }

        /// <summary>
        /// The numbers follow syslog severity order and are compared numerically with the
        /// configured debug levels, so they must not be renumbered.
        /// </summary>
        public enum SyslogSeverityTypes
        {
            /// <summary>
            /// The message describes an emergency.
            /// </summary>
            Emergency = 0,

            /// <summary>
            /// The message describes an alert.
            /// </summary>
            Alert = 1,

            /// <summary>
            /// The message describes a critical error.
            /// </summary>
            Critical = 2,

            /// <summary>
            /// The message describes an error.
            /// </summary>
            Error = 3,

            /// <summary>
            /// The message describes a warning.
            /// </summary>
            Warning = 4,

            /// <summary>
            /// The message describes a significant change that has been made, or needs to be made to an application.
            /// </summary>
            Notice = 5,

            /// <summary>
            /// The message describes an event that is informative.
            /// </summary>
            Info = 6,

            /// <summary>
            /// The message describes an event that occurs during debugging of an application.
            /// </summary>
            Debug = 7
        }

        /// <summary>
        /// Only the names reach the log text through Enum.GetName; renaming a member changes the
        /// logged module name.
        /// </summary>
        public enum TLPPModuleNames
        {
            /// <summary>
            /// not module specific
            /// </summary>
            Common = 0,

            /// <summary>
            /// Client establishing config connection
            /// </summary>
            ConfigNetworkClient = 1,

            /// <summary>
            /// Client establishing data connection
            /// </summary>
            DataNetworkClient = 2,

            /// <summary>
            /// Encrytion DES part
            /// </summary>
            DESEncryption = 3,

            /// <summary>
            /// Client listening to incomming messages via UDP port
            /// </summary>
            EventReceiverUDP = 4,

            /// <summary>
            /// Filter language part
            /// </summary>
            FilterLanguage = 5,

            /// <summary>
            /// Filter Threads part
            /// </summary>
            FilterThreads = 6,

            /// <summary>
            /// Logging part of module, contains methods to log in event log, my log and create new registered event sources
            /// </summary>
            Logging = 7,

            /// <summary>
            /// processing incomming messages part
            /// </summary>
            ProcessIncomingMessage = 8,

            /// <summary>
            /// program start/stop behavior of module program
            /// </summary>
            Program = 9,

            /// <summary>
            /// Registry operation part of module
            /// </summary>
            RegistryOperation = 10,

            /// <summary>
            /// Part to handle the statistic functions, on when the client answers and writes it counters to data and statistic database
            /// </summary>
            StatisticTimer = 11,   

            /// <summary>
            /// TLPP module part
            /// </summary>
            TLPP = 12,

            /// <summary>
            /// TLPPProperties part, contains all default TLPP properties and classes used in this project
            /// </summary>
            TLPPProperties = 13,

            /// <summary>
            /// Part to handle the windows service installer part
            /// </summary>
            WindowsServiceInstaller = 14,

            /// <summary>
            /// Client listening to incomming messages via TCP (IOCP) port
            /// </summary>
            EventReceiverTCP = 15,

            /// <summary>
            /// create self signed certificate
            /// </summary>
            CertificateSubs = 16,

            /// <summary>
            /// certificate utilities
            /// </summary>
            Certificate = 17,

            /// <summary>
            /// EventRescue utilities
            /// </summary>
            EventRescue = 18
        };
    }
}
