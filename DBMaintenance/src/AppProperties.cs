using System;

namespace DBMaintenance
{
    /// <summary>
    /// Global settings and status flags kept in static fields and shared by every thread in the
    /// process. Nothing here synchronises access. A caller that tests a flag and then sets it, or
    /// increments a counter, does so in two separate steps, so any coordination between threads has
    /// to happen outside this class. Until assigned, every value holds its type default: false, 0,
    /// null or DateTime.MinValue.
    /// </summary>
    static class AppProperties
    {
        /// <summary>
        /// Information if the start process of the maintenance is running
        /// </summary>
        private static bool _DBMaintenanceStartProcessRunning;

        /// <summary>
        /// only used by windows service to monitor if DBMService.DBMProcessRunningEvents1 is allive 
        /// </summary>
        private static bool _DBMProcessRunningEvents1;
        /// <summary>
        /// only used by windows service to monitor if DBMService.DBMProcessRunningEvents2 is allive 
        /// </summary>
        private static bool _DBMProcessRunningEvents2;
        /// <summary>
        /// Depending of this value no additional debug log messages will tent to database
        /// </summary>
        private static short _DebugLevelToDatabase;
        /// <summary>
        /// Depending of this value no additional debug log messages will tent to eventlog
        /// </summary>
        private static short _DebugLevelToEventLog;
        /// <summary>
        /// if event counter is bigger then this value it will generate one information to database
        /// </summary>
        private static int _LogErrorCountToDBPerMinute;
        /// <summary>
        /// if event counter is bigger then this value it will generate one information to event log
        /// </summary>
        private static int _LogErrorCountToEventLogPerMinute;
        /// <summary>
        /// global variable for database connection string
        /// </summary>
        private static string _connectionString;
        /// <summary>
        /// global variable for databaseversion of primary database
        /// </summary>
        private static string _databaseVersion;
        /// <summary>
        /// flag to indicate if tasks are running that are not allowed to run twice
        /// </summary>
        private static bool _timerProcessRunning;
        /// <summary>
        /// Counter to monitor main thread as heartbeat source
        /// </summary>
        private static int _WatchdogMaintenanceEvents1Count;
        /// <summary>
        /// Counter to monitor timer thread as heartbeat source
        /// </summary>
        private static int _WatchdogMaintenanceEvents2Count;
        /// <summary>
        /// Date of last directory access
        /// </summary>
        private static DateTime _lastTXTFilePathCheck;
        /// <summary>
        /// last timestamp DBM Config update from database
        /// </summary>
        private static DateTime _dbMConfigUpdated;

        /// <summary>
        /// Will run each day at that time with enabled console mode and not running as windows service.
        /// </summary>
        private static string _DBMDailyPurgeTime;
        /// <summary>
        /// Will purge all entries the the database according a function / delete and expire date that are set within the events. 
        /// </summary>
        private static bool _dbMPurgeAccordingEventDeletionDate;
        /// <summary>
        /// Will purge all entries the the database accroding a delete eldert than value for each event category.
        /// </summary>
        private static bool _dbMPurgeAccordingDBMConfig;
        /// <summary>
        /// how many days should the app keep emergency channels events from that day on
        /// </summary>
        private static short _dbMPurgeEventsEmergOlderThan;
        /// <summary>
        /// how many days should the app keep alert events from that day on
        /// </summary>
        private static short _dbMPurgeEventsAlertOlderThan;
        /// <summary>
        /// how many days should the app keep critical events from that day on
        /// </summary>
        private static short _dbMPurgeEventsCriticalOlderThan;
        /// <summary>
        /// how many days should the app keep errors events from that day on
        /// </summary>
        private static short _dbMPurgeEventsErrorOlderThan;
        /// <summary>
        /// how many days should the app keep warnings events from that day on
        /// </summary>
        private static short _dbMPurgeEventsWarningOlderThan;
        /// <summary>
        /// how many days should the app keep notification events from that day on
        /// </summary>
        private static short _dbMPurgeEventsNoticeOlderThan;
        /// <summary>
        /// how many days should the app keep information events from that day on
        /// </summary>
        private static short _dbMPurgeEventsInfoOlderThan;
        /// <summary>
        /// how many days should the app keep debugging events from that day on
        /// </summary>
        private static short _dbMPurgeEventsDebugOlderThan;
        /// <summary>
        /// defines if files should be deleted after the export to txt was successfull
        /// </summary>
        private static bool _dbMExportToTxtDeleteAfterExport;
        /// <summary>
        /// defines if the day of the last day should be exported to txt
        /// </summary>
        private static bool _dbMExportToTxtPastDay;
        /// <summary>
        /// defines if the last month should be exported to txt
        /// </summary>
        private static bool _dbMExportToTxtPastMonth;
        /// <summary>
        /// defines if the last year should be exported to txt
        /// </summary>
        private static bool _dbExportToTxtPastYear;
        /// <summary>
        /// path where to export txt files
        /// </summary>
        private static string _dbMExportToTXTPath;
        /// <summary>
        /// Defines if a program should start after the txt file export
        /// </summary>
        private static bool _dbMExportToTxtStartProgramAfterExport;
        /// <summary>
        /// name of the program to start after file export
        /// </summary>
        private static string _dbMExportToTxtStartProgramName;
        /// <summary>
        /// How many days should the app keep the hosts entries from that day on
        /// </summary>
        private static short _dbMEPurgeHostsEntriesOlderThen;

        /// <summary>
        /// Current license of the module
        /// </summary>
        private static string _LicenseCode;
        /// <summary>
        /// code number of the active function
        /// </summary>
        private static int _activeFunctionCode;
        /// <summary>
        /// Link to the local file with the installed version of the ModuleInfo
        /// </summary>
        private static string _ModuleInfoUpdateLinkLocal;
        /// <summary>
        /// Defines if a automatic update or news download is ok
        /// </summary>
        private static bool _ModulInfoAutoUpdateToken;
        //--------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// definition of the getter and setter of the DBMaintenanceStartProcessRunning flag
        /// </summary>
        internal static bool DBMaintenanceStartProcessRunning
        {
            get
            {
                // Starts false. The setter stores any value without checks, so the flag means only
                // what its callers write into it.
                return _DBMaintenanceStartProcessRunning;
            }
            set
            {
                _DBMaintenanceStartProcessRunning = value;
            }
        }

        /// <summary>
        /// definition of the getter and setter of the DBMProcessRunningEvents1 flag
        /// only used by the windows service to display if thread 1 is allive
        /// </summary>
        internal static bool DBMProcessRunningEvents1
        {
            get
            {
                // Defaults to false, so it reads as not alive until the thread code sets it.
                return _DBMProcessRunningEvents1;
            }
            set
            {
                _DBMProcessRunningEvents1 = value;
            }
        }

        /// <summary>
        /// definition of the getter and setter of the DBMProcessRunningEvents2 flag
        /// only used by the windows service to display if thread 2 is allive
        /// </summary>
        internal static bool DBMProcessRunningEvents2
        {
            get
            {
                // Defaults to false, so it reads as not alive until the thread code sets it.
                return _DBMProcessRunningEvents2;
            }
            set
            {
                _DBMProcessRunningEvents2 = value;
            }
        }

        /// <summary>
        /// getter and setter Eventlog Event Classification value from 0 - 7, less value more log entries are written
        /// </summary>
        internal static short DebugLevelToDatabase
        {
            get
            {
                // Stored as a short with no range check, so any value written is kept as given.
                return _DebugLevelToDatabase;
            }
            set
            {
                _DebugLevelToDatabase = value;
            }
        }

        /// <summary>
        /// getter and setter Eventlog Event Classification value from 0 - 7, less value more log entries are written
        /// </summary>
        internal static short DebugLevelToEventLog
        {
            get
            {
                return _DebugLevelToEventLog;
            }
            set
            {
                _DebugLevelToEventLog = value;
            }
        }

        /// <summary>
        /// getter and setter for LogErrorCountToDBPerMinute
        /// </summary>
        internal static int LogErrorCountToDBPerMinute
        {
            get
            {
                // Starts at 0 until configured. No bounds are enforced here.
                return _LogErrorCountToDBPerMinute;
            }
            set
            {
                _LogErrorCountToDBPerMinute = value;
            }
        }

        /// <summary>
        /// getter and setter for LogErrorCountToEventLogPerMinute
        /// </summary>
        internal static int LogErrorCountToEventLogPerMinute
        {
            get
            {
                // Starts at 0 until configured. No bounds are enforced here.
                return _LogErrorCountToEventLogPerMinute;
            }
            set
            {
                _LogErrorCountToEventLogPerMinute = value;
            }
        }

        /// <summary>
        /// getter and setter for global ConnectionString to database
        /// </summary>
        internal static string ConnectionString
        {
            get
            {
                // Null until assigned. Every database helper in Common and ActionExecute reads it
                // at the moment it opens a connection. It must therefore be set before the first
                // database call, and opening a connection fails while it is unset. A new value
                // takes effect on the next connection opened, not on ones already open.
                return _connectionString;
            }
            set
            {
                _connectionString = value;
            }
        }

        /// <summary>
        /// get and set global databaseVersion variable
        /// </summary>
        internal static string databaseVersion
        {
            get
            {
                // Null until some caller stores the version read from the database.
                return _databaseVersion;
            }
            set
            {
                _databaseVersion = value;
            }
        }

        /// <summary>
        /// definition of the getter and setter of the timer process running flag
        /// </summary>
        internal static bool timerProcessRunning
        {
            get
            {
                // Starts false. Reading this flag and then writing it are separate operations, so
                // it only marks a running task as reliably as the callers order those two steps.
                return _timerProcessRunning;
            }
            set
            {
                _timerProcessRunning = value;
            }
        }
        

        /// <summary>
        /// Counter to monitor WatchdogMaintenanceEvents1Count from main thread
        /// </summary>
        internal static int WatchdogMaintenanceEvents1Count
        {
            get
            {
                // There is no built-in increment. A caller writing count++ performs one get and
                // one separate set.
                return _WatchdogMaintenanceEvents1Count;
            }
            set
            {
                _WatchdogMaintenanceEvents1Count = value;
            }
        }

        /// <summary>
        /// Counter to monitor WatchdogMaintenanceEvents2Count from timer thread
        /// </summary>
        internal static int WatchdogMaintenanceEvents2Count
        {
            get
            {
                return _WatchdogMaintenanceEvents2Count;
            }
            set
            {
                _WatchdogMaintenanceEvents2Count = value;
            }
        }

        /// <summary>
        /// last time the txt file path was checked
        /// </summary>
        public static DateTime lastTXTFilePathCheck
        {
            get
            {
                // Starts at DateTime.MinValue. Before the first assignment, any elapsed-time
                // comparison against it treats the last check as long ago.
                return _lastTXTFilePathCheck;
            }
            set
            {
                _lastTXTFilePathCheck = value;
            }
        }

        /// <summary>
        /// last config value update for DBM operation
        /// </summary>
        public static DateTime DBMConfigUpdated
        {
            get
            {
                // Starts at DateTime.MinValue. Before the first assignment, any comparison treats
                // the configuration as never loaded.
                return _dbMConfigUpdated;
            }
            set
            {
                _dbMConfigUpdated = value;
            }
        }

        /// <summary>
        /// Will run each day at that time with enabled console mode and not running as windows service.
        /// </summary>
        public static string DBMDailyPurgeTime
        {
            get
            {
                // Kept as a plain string. Nothing here checks its format.
                return _DBMDailyPurgeTime;
            }
            set
            {
                _DBMDailyPurgeTime = value;
            }
        }

        /// <summary>
        /// Purge ist active // Will purge all entries the the database according a function / delete and expire date that are set within the events
        /// </summary>
        public static bool DBMPurgeAccordingEventDeletionDate
        {
            get
            {
                return _dbMPurgeAccordingEventDeletionDate;
            }
            set
            {
                _dbMPurgeAccordingEventDeletionDate = value;
            }
        }

        /// <summary>
        /// Purge according values within DBM config
        /// </summary>
        public static bool DBMPurgeAccordingDBMConfig
        {
            get
            {
                return _dbMPurgeAccordingDBMConfig;
            }
            set
            {
                _dbMPurgeAccordingDBMConfig = value;
            }
        }

        /// <summary>
        /// till how many days should the app keep emergency events
        /// </summary>
        public static short DBMPurgeEventsEmergOlderThan
        {
            get
            {
                // The eight purge day counts are stored as short, so the largest value they can
                // hold is 32767. Their names follow the syslog severity order that PrioToString
                // maps, from 0 Emergency through 7 Debug.
                return _dbMPurgeEventsEmergOlderThan;
            }
            set
            {
                _dbMPurgeEventsEmergOlderThan = value;
            }
        }

        /// <summary>
        /// till how many days should the app keep alert events
        /// </summary>
        public static short DBMPurgeEventsAlertOlderThan
        {
            get
            {
                return _dbMPurgeEventsAlertOlderThan;
            }
            set
            {
                _dbMPurgeEventsAlertOlderThan = value;
            }
        }

        /// <summary>
        /// till how many days should the app keep critical events
        /// </summary>
        public static short DBMPurgeEventsCriticalOlderThan
        {
            get
            {
                return _dbMPurgeEventsCriticalOlderThan;
            }
            set
            {
                _dbMPurgeEventsCriticalOlderThan = value;
            }
        }

        /// <summary>
        /// till how many days should the app keep error events
        /// </summary>
        public static short DBMPurgeEventsErrorOlderThan
        {
            get
            {
                return _dbMPurgeEventsErrorOlderThan;
            }
            set
            {
                _dbMPurgeEventsErrorOlderThan = value;
            }
        }

        /// <summary>
        /// till how many days should the app keep warning events
        /// </summary>
        public static short DBMPurgeEventsWarningOlderThan
        {
            get
            {
                return _dbMPurgeEventsWarningOlderThan;
            }
            set
            {
                _dbMPurgeEventsWarningOlderThan = value;
            }
        }

        /// <summary>
        /// till how many days should the app keep notification events
        /// </summary>
        public static short DBMPurgeEventsNoticeOlderThan
        {
            get
            {
                return _dbMPurgeEventsNoticeOlderThan;
            }
            set
            {
                _dbMPurgeEventsNoticeOlderThan = value;
            }
        }

        /// <summary>
        /// till how many days should the app keep information events
        /// </summary>
        public static short DBMPurgeEventsInfoOlderThan
        {
            get
            {
                return _dbMPurgeEventsInfoOlderThan;
            }
            set
            {
                _dbMPurgeEventsInfoOlderThan = value;
            }
        }

        /// <summary>
        /// till how many days should the app keep debugging events
        /// </summary>
        public static short DBMPurgeEventsDebugOlderThan
        {
            get
            {
                return _dbMPurgeEventsDebugOlderThan;
            }
            set
            {
                _dbMPurgeEventsDebugOlderThan = value;
            }
        }

        /// <summary>
        /// defines if the files should be deleted after export to txt was done
        /// </summary>
        public static bool DBMExportToTxtDeleteAfterExport
        {
            get
            {
                return _dbMExportToTxtDeleteAfterExport;
            }
            set
            {
                _dbMExportToTxtDeleteAfterExport = value;
            }
        }

        /// <summary>
        /// export the data of the past day also?
        /// </summary>
        public static bool DBMExportToTxtPastDay
        {
            get
            {
                return _dbMExportToTxtPastDay;
            }
            set
            {
                _dbMExportToTxtPastDay = value;
            }
        }

        /// <summary>
        /// export the data of the past month also?
        /// </summary>
        public static bool DBMExportToTxtPastMonth
        {
            get
            {
                return _dbMExportToTxtPastMonth;
            }
            set
            {
                _dbMExportToTxtPastMonth = value;
            }
        }

        /// <summary>
        /// export the data of the past year also?
        /// </summary>
        public static bool DBMExportToTxtPastYear
        {
            get
            {
                return _dbExportToTxtPastYear;
            }
            set
            {
                _dbExportToTxtPastYear = value;
            }
        }

        /// <summary>
        /// path where to export txt files
        /// </summary>
        public static string DBMExportToTXTPath
        {
            get
            {
                // Null until assigned. No path format or existence check happens here.
                return _dbMExportToTXTPath;
            }
            set
            {
                _dbMExportToTXTPath = value;
            }
        }

        /// <summary>
        /// should a program be started after file export
        /// </summary>
        public static bool DBMExportToTxtStartProgramAfterExport
        {
            get
            {
                return _dbMExportToTxtStartProgramAfterExport;
            }
            set
            {
                _dbMExportToTxtStartProgramAfterExport = value;
            }
        }

        /// <summary>
        /// name of the program that should be started
        /// </summary>
        public static string DBMExportToTxtStartProgramName
        {
            get
            {
                // Null until assigned. No check is made that the named program exists.
                return _dbMExportToTxtStartProgramName;
            }
            set
            {
                _dbMExportToTxtStartProgramName = value;
            }
        }

        /// <summary>
        /// till how many days should the app keep hosts entries
        /// </summary>
        public static short DBMEPurgeHostsEntriesOlderThen
        {
            get
            {
                // Stored as a short, like the event purge settings, so the maximum is 32767 days.
                return _dbMEPurgeHostsEntriesOlderThen;
            }
            set
            {
                _dbMEPurgeHostsEntriesOlderThen = value;
            }
        }

        /// <summary>
        /// Current license of the module
        /// </summary>
        public static string LicenseCode
        {
            get
            {
                // Filled by GetModulInfo from this machine's ModuleInfo row, or by CreateModulInfo
                // from the 'DB' template row.
                return _LicenseCode;
            }
            set
            {
                _LicenseCode = value;
            }
        }

        /// <summary>
        /// code number of the active function
        /// </summary>
        public static int activeFunctionCode
        {
            get
            {
                // Set by GetModulInfo. CreateModulInfo does not write it, so after a new row is
                // created this keeps its previous value, or 0 if it was never loaded.
                return _activeFunctionCode;
            }
            set
            {
                _activeFunctionCode = value;
            }
        }

        /// <summary>
        /// Link to the local file with the installed version of the ModuleInfo
        /// </summary>
        public static string ModuleInfoUpdateLinkLocal
        {
            get
            {
                // GetModulInfo stores the value from the database. CreateModulInfo assigns a fixed
                // string in code instead.
                return _ModuleInfoUpdateLinkLocal;
            }
            set
            {
                _ModuleInfoUpdateLinkLocal = value;
            }
        }

        /// <summary>
        /// Defines if a automatic update or news download is ok
        /// </summary>
        public static bool ModulInfoAutoUpdateToken
        {
            get
            {
                // CreateModulInfo sets this to false, matching the bit it inserts for the new row.
                return _ModulInfoAutoUpdateToken;
            }
            set
            {
                _ModulInfoAutoUpdateToken = value;
            }
        }
    }
}
