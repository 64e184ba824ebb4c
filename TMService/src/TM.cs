using System;
using System.Data.SqlClient;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using System.Net.Sockets;
using System.ComponentModel;
using System.Diagnostics;
using System.Configuration;
using System.Configuration.Install;
using System.Timers;
using System.Data;


using Messages;


namespace TMService
{
    /// <summary>
    /// Holds the run-level state machine and one object/thread pair per component; all start and
    /// stop work happens on the main worker thread or on the service control thread during stop.
    /// </summary>
    public class TM : System.ServiceProcess.ServiceBase
    {
        ///////////////////////////////////////////////////////////////////////
        // Defines, Constants

        private const string BASEKEYGROUP = @"SOFTWARE";
        /// <summary>
        /// Parent key under which the "TM" subkey is created before any value is written to
        /// BASEREGISTRY.
        /// </summary>
        private const string BASEKEYCOMPANY = @"SOFTWARE\DalleTra";
        /// <summary>
        /// Key that writeProperiesToRegistry fills with the values loaded from the database.
        /// </summary>
        private const string BASEREGISTRY = @"SOFTWARE\DalleTra\TM";

        ///////////////////////////////////////////////////////////////////////
        // Public Variables

        public static short currentRunLevel = 0;
        /// <summary>
        /// Lowest run level asked for by requestedRunLevelDown; -1 means no request is pending, and
        /// goUpToRunLevel only climbs while it is -1.
        /// </summary>
        private static short threadRequestedRunLevel = -1;
        /// <summary>
        /// True from a down request until goDownToRunLevel reaches the requested level; while set,
        /// climbing stops and every wait loop breaks early.
        /// </summary>
        private static bool goDownToRunLevelIsOngoing = false;

        /// <summary>
        /// Set by checkDatabaseAgaintTMVersion on a version mismatch; once true, each pass of
        /// workingThreadLoop asks the service controller to stop this service.
        /// </summary>
        public static bool TMServiceStopEmergenycRequest = false;

        ///////////////////////////////////////////////////////////////////////
        // Private Variables

        private bool TMServiceStopRequest = false;

        //////////////////////////////////////////////////////////////////////
        // Private Variables, Threads

        private System.Threading.Thread threadMainTMThread;

        /// <summary>
        /// Each component is held as a worker object plus the thread running its loop; the object
        /// is created anew on every start and set to null on every stop, so a null object means the
        /// component is stopped.
        /// </summary>
        private TimerOneMinute objectOneMinuteTimer;
        private System.Threading.Thread threadOneMinuteTimer;
        
        private Action objectProcessActionThreadLoop;
        private System.Threading.Thread threadProcessActionThreadLoop;
        
        private ServerThreadConfig objectServerConfig;
        private System.Threading.Thread threadServerConfig;

        private ServerThreadData objectServerData;
        private System.Threading.Thread threadServerData;

        private ServerThreadRTV objectServerRTV;
        private System.Threading.Thread threadServerRTV;

        private ProcessEventsClass objectProcessEvents;
        private System.Threading.Thread threadProcessEvents;

        private EventRescue objectEventRescue;
        private System.Threading.Thread threadEventRescue;

        /// <summary>
        /// Designer container released in Dispose; nothing in InitializeComponent adds to it.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Only applies the designer settings; all runtime state is set up later by
        /// startingTMThreads and workingThreadLoop.
        /// </summary>
        public TM()
        {
            // Sets CanShutdown, which is what makes OnShutdown get called on system shutdown.
            InitializeComponent();
        }

        /// <summary>
        /// Returns as soon as the main thread has been launched, so the service controller sees the
        /// start complete before any run level is reached.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Config file errors are logged here and the service still reports started, just
            // without a main thread.
            startingTMThreads();
        }

        /// <summary>
        /// Blocks the service controller for at least three seconds of fixed sleeps plus the time
        /// to stop every running component.
        /// </summary>
        protected override void OnStop()
        {
            stoppingTMThreads();
        }

        /// <summary>
        /// Shutdown takes the same path as a normal stop so that the database status rows are set
        /// to "Down" there as well.
        /// </summary>
        protected override void OnShutdown()
        {
            stoppingTMThreads();
        }

        ///////////////////////////////////////////////////////////////////////
        // Service Main - methodes

        private void startingTMThreads()
        {
            // The event log must be ready before the first logMessage call just below.
            Logging.initializeEventLog();
            
            // Both debug levels start at 0 and keep that value until
            // readProperiesFromLocalConfigFile replaces them from the config file.
            AppProperties.DebugLevelToDatabase = 0;
            AppProperties.DebugLevelToEventLog = 0;

            Logging.logMessage(
                Logging.SyslogSeverityTypes.Notice,
                Logging.TMModuleNames.Tm,
                "TM startup requested.");

            try
            {
                // Only the connection string and debug levels are needed here; all other settings
                // come from the database once run level 1 is reached.
                if (readProperiesFromLocalConfigFile())
                {
                    // Cleared before the thread starts so that its while loop is entered.
                    TMServiceStopRequest = false;
                    threadMainTMThread = new Thread(this.workingThreadLoop);

                    // Below-normal priority keeps the run-level supervisor from competing with the
                    // component threads it starts.
                    threadMainTMThread.Priority  = ThreadPriority.BelowNormal;

                    threadMainTMThread.Name = "threadMainTMThread";
                    threadMainTMThread.Start();
                }
                else
                {
                    // No main thread exists after this branch, so the service stays running at run
                    // level 0 until it is stopped.
                    Logging.logMessage(
                            Logging.SyslogSeverityTypes.Alert,
                            Logging.TMModuleNames.Tm,
                            "Service was not able to retrieve configuration from config file, start aborted.");
                }
            }
            catch (Exception err)
            {
                Logging.logMessage(
                        Logging.SyslogSeverityTypes.Error,
                        Logging.TMModuleNames.Tm,
                        "Error starting main thread! " + err.Message);
            }
        }

        /// <summary>
        /// Called from both OnStop and OnShutdown on the service control thread, not on the main
        /// worker thread.
        /// </summary>
        private void stoppingTMThreads()
        {
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Info,
                Logging.TMModuleNames.Tm,
                "TM shutdown requested.");

            // The worker loop checks this flag between its one-second sleeps, and goUpToRunLevel
            // stops climbing as soon as it sees it.
            TMServiceStopRequest = true; // notify threads to end
           
            // Cleared before the components are stopped so that code reading this flag treats the
            // database connection as down during shutdown.
            AppProperties.SaveEventsToDBSQLConnectionSatus = false;

            // The one-second pause matches the worker loop's sleep step, so the loop has a chance
            // to notice the stop flag first.
            Thread.Sleep(1000);

            // Runs the full teardown on this thread, level by level down to 0; the worker loop may
            // run the same descent if it wakes up in time.
            goDownToRunLevel(0);

            // Gives the worker loop two seconds to leave its while loop before it is aborted.
            Thread.Sleep(2000);

            try
            {
                // If startup failed and the thread was never created, the resulting null reference
                // exception is swallowed by the empty catch below.
                threadMainTMThread.Abort();     //Abort this thread
            }
            catch
            { }
        }

        /// <summary>
        /// Body of the main thread: resets the shared state, then loops until stop, each pass
        /// climbing, serving a down request, descending on stop or starting an emergency stop, then
        /// waiting up to a minute.
        /// </summary>
        private void workingThreadLoop()
        {
            // Counters are zeroed on every start so that per-minute error counts never carry over
            // from an earlier run in the same process.
            AppProperties.LogErrorCountToDBPerMinute = 0;
            AppProperties.WatchdogErrorCount = 0;

            AppProperties.LogErrorCountToEventLogPerMinute = 0;
            AppProperties.ErrorCountStoringEventsInDB = 0;

            // Any buffered events left from an earlier run are dropped before the event rescue
            // thread starts at level 2.
            AppProperties.EventBuffer.ClearMessages();
            AppProperties.SaveEventsToDBSQLConnectionSatus = false;

            AppProperties.eventRescueMode = false;

            // Sets a fixed timestamp far in the past as the initial "last sent" time for the
            // not-in-sync notice.
            AppProperties.lastTimeNotInSyncSend = DateTime.Parse("2000-01-01 00:00:00");
            // Both license notice timestamps start 48 hours before now, not at the current time.
            AppProperties.lastOutOfLicenseSoonSend = DateTime.UtcNow.Subtract(new TimeSpan(48, 0, 0));
            AppProperties.lastOutOfLicenseSend = DateTime.UtcNow.Subtract(new TimeSpan(48, 0, 0));
            AppProperties.OutOfLicenseSend = false;

            // Starts with a limit of one host and one TLPP until other code sets larger values.
            AppProperties.hostLimitation = 1;
            AppProperties.TLPPLimitation = 1;

            // All processing features start off; they are not switched on anywhere in this class.
            AppProperties.enableProcessingEvents = false;
            AppProperties.EnableRTV = false;
            AppProperties.enableTXTExport = false;
            AppProperties.enableExternalProgamsStarts = false;

            // Sixteen RTV sessions, indices 0 to 15, matching the sixteen multicast session flags
            // read from TMConfig as 0 to F.
            AppProperties.RTVConfigBlock = new RTVConfigObject[16];
            for (int session = 0; session <= 15; session++)
            {
                // Every session starts with this default configuration and an empty event buffer;
                // EventBufferForRTV must already be an array of at least sixteen slots, since only
                // its elements are assigned here.
                AppProperties.RTVConfigBlock[session] = new RTVConfigObject(false, false, 0, "", -1);
                AppProperties.EventBufferForRTV[session] = new DefinitionEventMessageList.EventMessageList();
            }

            // Each pass handles at most one climb, one down request, a stop and an emergency stop,
            // in that order.
            while (!TMServiceStopRequest)
            {
                //////////////////////////////////////////
                // go up to run level for working
                if ((currentRunLevel < 9) && (!goDownToRunLevelIsOngoing) && (!TMServiceStopRequest))
                {
                    // Climbs one level at a time; this call returns early on stop, on a pending
                    // down request, or after a version mismatch has set threadRequestedRunLevel to
                    // 0.
                    goUpToRunLevel(9);
                }

                //////////////////////////////////////////
                // go down to a run level
                if (goDownToRunLevelIsOngoing && !TMServiceStopRequest)
                {
                    // Example: a request for level 5 while at 9 stops levels 9, 8, 7 and 6; the
                    // reset below then lets the next pass climb back to 9 after the wait.
                    goDownToRunLevel(threadRequestedRunLevel);
                    // Returning to -1 is required: goUpToRunLevel only climbs while no request is
                    // pending.
                    threadRequestedRunLevel = -1;
                }

                //////////////////////////////////////////
                // go down to run level stop - shutdown this thread
                if (TMServiceStopRequest)
                {
                    // After this descent the wait loop breaks at once and the while condition ends
                    // the thread.
                    goDownToRunLevel(0);
                }

                //////////////////////////////////////////
                // emergeny shutdown
                if (TMServiceStopEmergenycRequest)
                {
                    // Repeats on every pass while the flag stays set, until the service controller
                    // stops the service and stoppingTMThreads runs.
                    initiateStopOfTMService();
                }

                // Waits up to 60 one-second steps, so a pass runs about once a minute, but a stop
                // or down request cuts the wait to at most one second.
                for (int i = 0; i < 60;i++) 
                {
                    if (TMServiceStopRequest || goDownToRunLevelIsOngoing)
                        break;    

                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Reads the connection string, debug levels and calling-home address from the app config
        /// file; returns false and logs an error if any step throws.
        /// </summary>
        private bool readProperiesFromLocalConfigFile()
        {
            short debug;
            bool back;
            try
            {
                // A missing key makes the indexer return null, so ToString throws and the method
                // returns false.
                AppProperties.ConnectionString =
                    ConfigurationSettings.AppSettings["DalleTraConnectionString"].ToString();

                // A missing Debug key gives 0 through Convert.ToInt16, while text that is not a
                // number throws and fails the read.
                debug = Convert.ToInt16((ConfigurationSettings.AppSettings["Debug"]));
                // The low three bits are the event-log level and the rest is the database level;
                // for example Debug=21 gives 21 & 7 = 5 for the event log and 21 / 8 = 2 for the
                // database.
                AppProperties.DebugLevelToEventLog = (short)(debug & 7);
                AppProperties.DebugLevelToDatabase = (short)(debug / 8);
                AppProperties.CallingHomeIP = ConfigurationSettings.AppSettings["CallingHomeIP"];

                // The connection string is masked before logging so that its password does not
                // reach the log.
                Logging.logMessage(
                        Logging.SyslogSeverityTypes.Notice, Logging.TMModuleNames.Tm,
                        "Succesfully read config file:\n\n"
                        + " - Connection String: " + maskConnectionStringPassword(AppProperties.ConnectionString) + "\n"
                        + " - Debug Level to EventLog: " + AppProperties.DebugLevelToEventLog.ToString() + " (0-7)\n"
                        + " - Debug Level to SQL Table: " + AppProperties.DebugLevelToDatabase.ToString() + " (0-7)\n");

                back = true;
            }
            catch (Exception err)
            {
                Logging.logMessage(
                        Logging.SyslogSeverityTypes.Error,
                        Logging.TMModuleNames.Tm,
                        "Error reading config file: " + err.Message);

                back = false;
            }
            return back;
        }

        /// <summary>
        /// Parses the connection string and replaces a non-empty password with asterisks; if the
        /// string cannot be parsed, only the text "(hidden)" is returned.
        /// </summary>
        private static string maskConnectionStringPassword(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                // An empty password is left as it is, so the output does not suggest that a
                // password was set.
                if (builder.Password.Length > 0) builder.Password = "*****";
                // The builder writes the string out again in its own form, so key names and order
                // may differ from the input.
                return builder.ConnectionString;
            }
            catch
            {
                return "(hidden)";
            }
        }

        /// <summary>
        /// Loads the single TMConfig row with ID 1 into AppProperties; any cast failure, such as a
        /// DBNull column or a wrong column type, lands in the catch and returns false.
        /// </summary>
        private bool readProperiesFromDB()
        {
            try
            {
                DataSet DSTMConfig = new DataSet();
                DSTMConfig = Common.FillDataSet("SELECT * FROM TMConfig WHERE TMConfigID = '1' ");

                // Zero rows or more than one row both count as missing configuration.
                if (DSTMConfig.Tables[0].Rows.Count == 1)
                {
                    // Fields are assigned one by one, so a cast failure part way through leaves
                    // the earlier fields already updated.
                    AppProperties.ConfigUpdated = (DateTime)DSTMConfig.Tables[0].Rows[0]["TMConfigUpdated"];

                    AppProperties.SMTPSenderAdr = (String)DSTMConfig.Tables[0].Rows[0]["TMSMTPSenderAdr"];
                    AppProperties.SMTPAuthUsername = (String)DSTMConfig.Tables[0].Rows[0]["TMSMTPAuthUsername"];
                    AppProperties.SMTPAuthPasswort = (String)DSTMConfig.Tables[0].Rows[0]["TMSMTPAuthPasswort"];

                    AppProperties.SMTPServerAdr = (String)DSTMConfig.Tables[0].Rows[0]["TMSMTPServerAdr"];
                    AppProperties.SMTPServerPort = (int)DSTMConfig.Tables[0].Rows[0]["TMSMTPServerPort"];

                    // This is the value read before run level 1 updates the startup status, so
                    // goUpToRunLevel compares against it to detect a new day.
                    AppProperties.Startuptime = (DateTime)DSTMConfig.Tables[0].Rows[0]["TMStartuptime"];

                    AppProperties.TMSharedSecret = (string)DSTMConfig.Tables[0].Rows[0]["TMSharedSecret"];

                    AppProperties.TMConfigPort = (int)DSTMConfig.Tables[0].Rows[0]["TMConfigPort"];
                    AppProperties.TMConfigBindToIP = (string)DSTMConfig.Tables[0].Rows[0]["TMConfigBindToIP"];

                    AppProperties.TMEventPort = (int)DSTMConfig.Tables[0].Rows[0]["TMEventPort"];
                    AppProperties.TMEventBindToIP = (string)DSTMConfig.Tables[0].Rows[0]["TMEventBindToIP"];

                    AppProperties.TMRTVConfigPort = (int)DSTMConfig.Tables[0].Rows[0]["TMRTVConfigPort"];
                    AppProperties.TMRTVBindToIP = (string)DSTMConfig.Tables[0].Rows[0]["TMRTVBindToIP"];
                    AppProperties.TMRTVAppletPort = (int)DSTMConfig.Tables[0].Rows[0]["TMRTVAppletPort"];

                    AppProperties.MulicastSession0 = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSession0"];
                    AppProperties.MulicastSession1 = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSession1"];
                    AppProperties.MulicastSession2 = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSession2"];
                    AppProperties.MulicastSession3 = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSession3"];
                    AppProperties.MulicastSession4 = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSession4"];
                    AppProperties.MulicastSession5 = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSession5"];
                    AppProperties.MulicastSession6 = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSession6"];
                    AppProperties.MulicastSession7 = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSession7"];
                    AppProperties.MulicastSession8 = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSession8"];
                    AppProperties.MulicastSession9 = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSession9"];
                    AppProperties.MulicastSessionA = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSessionA"];
                    AppProperties.MulicastSessionB = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSessionB"];
                    AppProperties.MulicastSessionC = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSessionC"];
                    AppProperties.MulicastSessionD = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSessionD"];
                    AppProperties.MulicastSessionE = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSessionE"];
                    AppProperties.MulicastSessionF = (bool)DSTMConfig.Tables[0].Rows[0]["TMMulicastSessionF"];

                    // fix a bug that trims are not saved to database
                    AppProperties.SMTPSenderAdr = AppProperties.SMTPSenderAdr.Trim();
                    // Leading and trailing spaces are removed from every text setting after it has
                    // been loaded, because the stored values may still contain them.
                    AppProperties.SMTPAuthUsername = AppProperties.SMTPAuthUsername.Trim();
                    AppProperties.SMTPAuthPasswort = AppProperties.SMTPAuthPasswort.Trim();
                    AppProperties.SMTPServerAdr = AppProperties.SMTPServerAdr.Trim();
                    AppProperties.TMSharedSecret = AppProperties.TMSharedSecret.Trim();
                    AppProperties.TMConfigBindToIP = AppProperties.TMConfigBindToIP.Trim();
                    // The literal "localhost" is turned into the loopback address so that the
                    // listeners get a numeric IP; the comparison is case-sensitive and runs only
                    // after trimming.
                    if (AppProperties.TMConfigBindToIP == "localhost") AppProperties.TMConfigBindToIP = "127.0.0.1";
                    AppProperties.TMEventBindToIP = AppProperties.TMEventBindToIP.Trim();
                    if (AppProperties.TMEventBindToIP == "localhost") AppProperties.TMEventBindToIP = "127.0.0.1";
                    AppProperties.TMRTVBindToIP = AppProperties.TMRTVBindToIP.Trim();
                    if (AppProperties.TMRTVBindToIP == "localhost") AppProperties.TMRTVBindToIP = "127.0.0.1";

                    return true;
                }
                else
                {
                    Logging.logMessage(
                        Logging.SyslogSeverityTypes.Alert,
                        Logging.TMModuleNames.Tm,
                        "Error: no table TMConfig or record 1 missing!");
                    return false;
                }
            }
            catch (Exception err)
            {
                // A database read failure also counts toward the error counter for storing events
                // in the database.
                AppProperties.ErrorCountStoringEventsInDB++;

                Logging.logMessage( 
                    Logging.SyslogSeverityTypes.Alert,
                    Logging.TMModuleNames.Tm,
                    "Error reading properties from DB! " + err.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the loaded settings to the registry only when the event-log debug level is above
        /// 4, and only after both parent keys exist or have been created.
        /// </summary>
        private void writeProperiesToRegistry()
        {
            // The three nested ifs form one condition: if any check fails, nothing at all is
            // written.
            if (AppProperties.DebugLevelToEventLog > 4)
            if (RegistryOperation.testIfKeyExistsAndCreate(BASEKEYGROUP, "DalleTra"))
            if (RegistryOperation.testIfKeyExistsAndCreate(BASEKEYCOMPANY, "TM"))
            {
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "ConfigUpdated", Convert.ToString(AppProperties.ConfigUpdated));
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "SMTPSenderAdr", Convert.ToString(AppProperties.SMTPSenderAdr));
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "SMTPAuthUsername", Convert.ToString(AppProperties.SMTPAuthUsername));
                // The SMTP password and the shared secret are written as fixed asterisks, so their
                // real values never reach the registry.
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "SMTPAuthPasswort", "*****");
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "SMTPServerAdr", Convert.ToString(AppProperties.SMTPServerAdr));
                // The port numbers are passed as int, not through Convert.ToString like the text
                // values.
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "SMTPServerPort", AppProperties.SMTPServerPort);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "Startuptime", Convert.ToString(AppProperties.Startuptime));

                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "TMSharedSecret", "*****");

                // the port on which the TM listens for connections 
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "TMConfigPort", AppProperties.TMConfigPort);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "TMConfigBindToIP", Convert.ToString(AppProperties.TMConfigBindToIP));

                // the port on which the TM listens for connections 
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "TMEventPort", AppProperties.TMEventPort);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "TMEventBindToIP", Convert.ToString(AppProperties.TMEventBindToIP));

                // the port on which the TM listens for connections 
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "TMRTVConfigPort", AppProperties.TMRTVConfigPort);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "TMRTVBindToIP", Convert.ToString(AppProperties.TMRTVBindToIP));
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "TMRTVAppletPort", AppProperties.TMRTVAppletPort);
            }
        }

        /// <summary>
        /// Records a request to lower the run level; only the lowest pending level is kept.
        /// Example: with 5 pending, a request for 3 replaces it, while a request for 7 is ignored.
        /// </summary>
        public static void requestedRunLevelDown(short levelDownTo)
        {
            // The first request also raises the flag that stops climbing and ends the wait loops
            // early.
            if (threadRequestedRunLevel == -1)
            {
                threadRequestedRunLevel = levelDownTo;
                goDownToRunLevelIsOngoing = true;
            }
            else if (threadRequestedRunLevel > levelDownTo)
            {
                threadRequestedRunLevel = levelDownTo;
                goDownToRunLevelIsOngoing = true;
            }
        }

        /// <summary>
        /// Climbs from the current level toward requestedRunLevel by one step per iteration,
        /// sleeping 500 ms between steps; a step that fails leaves the level where it is, so the
        /// same step is tried again on the next iteration.
        /// </summary>
        private void goUpToRunLevel(int requestedRunLevel)
        {
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Debug,
                Logging.TMModuleNames.Tm,
                "Run level control requested up from " + currentRunLevel.ToString() + " to " + requestedRunLevel.ToString());
                        
            String dbVersion;
            int j;
            // The climb stops at the target, on a stop request, or when any down request is
            // pending or recorded, even after the one being served has finished.
            while ( (currentRunLevel < requestedRunLevel) && 
                    (!TMServiceStopRequest) && 
                    (threadRequestedRunLevel == -1) && 
                    (!goDownToRunLevelIsOngoing))
            {
                // The next level decides the step; a level counts as reached only once its
                // component reports running, not just after its start call.
                switch (currentRunLevel + 1)
                {
                    // Level 1 needs a reachable database of a matching version and a valid
                    // TMConfig row, then resets status rows and marks this module "Up".
                    case 1:
                        // An empty string means the database could not be reached; otherwise the
                        // value is the database version string.
                        dbVersion = Common.testSQLConnection();
                        if (dbVersion.Length != 0)
                        {
                            // On a mismatch this call sets the emergency stop and
                            // threadRequestedRunLevel to 0, so the while condition ends the climb
                            // without waiting.
                            if (checkDatabaseAgaintTMVersion(dbVersion))
                            {
                                if (readProperiesFromDB())
                                {
                                    // Only the day of the year is compared, not the year, using
                                    // the startup time stored before this start.
                                    if (AppProperties.Startuptime.DayOfYear != DateTime.UtcNow.DayOfYear)
                                    {
                                        // Host statistics are cleared only when the service starts
                                        // on a different day of the year than the stored startup
                                        // time.
                                        TimerOneMinute.deleteAllHostStatistics();
                                    }
                                    writeProperiesToRegistry();

                                    

                                    // The status updates come after the registry write; their
                                    // results are not checked, so level 1 is reached even if one
                                    // of them fails.
                                    Common.UpdateTMConfigTMStartuptime("Up");
                                    Common.ResetTLPPStatusInfo();
                                    Common.CleanUpAllSessionStatusTMInfo();

                                    // Make TMModulInfo Up
                                    if (!Common.GetModulInfoForTM()) Common.CreateModulInfoForTM();
                                    Common.UpdateModulTMInfo("Up");

                                    Core.checkModulInfoCore();

                                    currentRunLevel++;
                                }
                                else 
                                {
                                    // A missing configuration row causes a wait of up to 120 × 500
                                    // ms = 60 seconds before the next try, cut short by a stop or
                                    // down request.
                                    for (j = 0; j < 120; j++)
                                    {
                                        if (TMServiceStopRequest || goDownToRunLevelIsOngoing)
                                            break;
                                        Thread.Sleep(500);
                                    }
                                }                                                                    
                            }
                        }
                        else
                        {
                            // An unreachable database gets the same wait of up to 60 seconds
                            // before level 1 is tried again.
                            for (j = 0; j < 120; j++)
                            {
                                if (TMServiceStopRequest || goDownToRunLevelIsOngoing)
                                    break;
                                Thread.Sleep(500);
                            }
                        }
                    break;

                    case 2: // Event Rescue 
                        // Two iterations per level: the first finds the component stopped and
                        // starts it, the second sees "running" and increments. A failed start is
                        // simply tried again with a fresh object.
                        if (runLevelControlEventRescue("status") != "running")
                            runLevelControlEventRescue("start");                        
                        else
                            currentRunLevel++;
                    break;
                  
                    case 3: // Filter Setup
                        // Has no running check, so the filter objects are set up again each time
                        // level 3 is reached from below, including after a down request to 2 or
                        // lower.
                        FilterThreads.setupFilterObjects();

                        currentRunLevel++;
                    break;
                    
                    case 4: // One Minute Timer
                        if (runLevelControlOneMinuteTimer("status") != "running")
                            runLevelControlOneMinuteTimer("start");                        
                        else 
                            currentRunLevel++;
                    break;

                    case 5: // Process Action Loop
                        if (runLevelControlActions("status") != "running")
                            runLevelControlActions("start");
                        else
                            currentRunLevel++;
                    break;

                    case 6: // TCP Server Listener for Config 
                        if (runLevelControlTcpServerListenerConfig("status") != "running")
                            runLevelControlTcpServerListenerConfig("start"); 
                        else
                            currentRunLevel++;
                    break;

                    case 7: // TCP Server Listener for Data 
                        if (runLevelControlTcpServerListenerData("status") != "running")
                            runLevelControlTcpServerListenerData("start");
                        else
                            currentRunLevel++;
                    break;

                    case 8: // TCP Server Listener for RTV 
                        if (runLevelControlTcpServerListenerRTV("status") != "running")
                            runLevelControlTcpServerListenerRTV("start");  
                        else
                            currentRunLevel++;
                    break;

                    case 9: // Process Events
                        // Event processing starts only while the database answers; otherwise the
                        // step waits up to 60 × 500 ms = 30 seconds before trying again.
                        if (Common.testSQLConnection() != "")
                        {
                            if (runLevelControlProcessEvents("status") != "running")
                            {
                                runLevelControlProcessEvents("start");
                            }
                            else
                            {
                                // Clears the pre-alert that the descent from level 9 sets on the
                                // event rescue object; that object exists because level 2 was
                                // reached earlier.
                                objectEventRescue.StopThreadEventRescueLoopPreAlert = false;

                                currentRunLevel++;
                            }
                        }
                        else
                        {
                            for (j = 0; j < 60; j++)
                            {
                                if (TMServiceStopRequest || goDownToRunLevelIsOngoing)
                                    break;
                                Thread.Sleep(500);
                            }
                        }

                    break;
                }
                // The 500 ms pause also gives a component started in this iteration time before
                // its status is checked on the next.
                Thread.Sleep(500);

                Logging.logMessage(
                    Logging.SyslogSeverityTypes.Debug,
                    Logging.TMModuleNames.Tm,
                    "Run level now is " + currentRunLevel.ToString() + ", timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
        }

        /// <summary>
        /// Stops components from the top level down, one level per iteration with a 500 ms pause,
        /// until the level is at or below requestedRunLevel; a level drops only when its stop
        /// returns "ok".
        /// </summary>
        private void goDownToRunLevel(int requestedRunLevel)
        {
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Debug,
                Logging.TMModuleNames.Tm,
                "Run level control requested down from " + currentRunLevel.ToString() + " to " + requestedRunLevel.ToString());

            // A request at or above the current level does nothing except clear
            // goDownToRunLevelIsOngoing below.
            while (currentRunLevel > requestedRunLevel)
            {
                switch (currentRunLevel)
                {
                    // The event rescue loop is warned first and given five seconds before event
                    // processing stops.
                    case 9: // Process Events 
                        objectEventRescue.StopThreadEventRescueLoopPreAlert = true;
                        Thread.Sleep(5000);

                        // A result other than "ok" keeps the level at 9, so the next iteration
                        // warns and waits again.
                        if (runLevelControlProcessEvents("stop") == "ok")
                            currentRunLevel--;
                    break;

                    case 8: // TCP Server Listener for RTV
                        if (runLevelControlTcpServerListenerRTV("stop") == "ok")
                            currentRunLevel--;
                    break;

                    case 7: // TCP Server Listener for Data
                        if (runLevelControlTcpServerListenerData("stop") == "ok")
                            currentRunLevel--;
                    break;

                    case 6: // TCP Server Listener for Config
                        if (runLevelControlTcpServerListenerConfig("stop") == "ok")
                            currentRunLevel--;
                    break;
                    
                    case 5: // Process Action
                        if (runLevelControlActions("stop") == "ok")
                            currentRunLevel--;
                    break;
                    
                    case 4: // One Minute Timer
                        if (runLevelControlOneMinuteTimer("stop") == "ok")
                            currentRunLevel--;                        
                    break;

                    case 3: // Filter Setup
                        // Level 3 has no thread to stop; the filter objects are set up again when
                        // climbing back through this level.
                        currentRunLevel--;
                    break;

                    case 2: // Event Rescue
                        // Leftover buffered events get up to 30 one-second waits to reach a count
                        // of zero before the rescue thread is stopped; whatever is still buffered
                        // after that is left in the buffer.
                        if (AppProperties.EventBuffer.Count > 0)
                        { // first send all events in EventRescueBuffer to DB
                            // Turns on rescue mode before the wait, and workingThreadLoop turns it
                            // off again on the next service start.
                            AppProperties.eventRescueMode = true;

                            int secondsLeft = 30;
                            while (AppProperties.EventBuffer.Count > 0) 
                            {
                                Thread.Sleep(1000);
                                secondsLeft--;
                                if (secondsLeft == 0) break;
                            }
                        }
                        if (runLevelControlEventRescue("stop") == "ok")
                            currentRunLevel--;
                    break;
                    
                    case 1: // Database
                        // Marks the session, startup, module and TLPP status in the database as
                        // down; results are not checked, so level 0 is always reached from here.
                        Common.CleanUpAllSessionStatusTMInfo();
                        Common.UpdateTMConfigTMStartuptime("Down");
                        Common.UpdateModulTMInfo("Down");
                        Common.ResetTLPPStatusInfo();
                    

                        currentRunLevel--;
                    break;

                    default:
                        // Any level above 9 is set straight to 0 without running any of the stop
                        // steps above.
                        Logging.logMessage(
                            Logging.SyslogSeverityTypes.Info,
                            Logging.TMModuleNames.Tm,
                            "Run level was not 1-8, it was " + currentRunLevel.ToString());

                        currentRunLevel = 0;
                    break;
                }

                Logging.logMessage(
                    Logging.SyslogSeverityTypes.Debug,
                    Logging.TMModuleNames.Tm,
                    "Run level now is " + currentRunLevel.ToString());

                Thread.Sleep(500);
            }
            // Cleared whether this descent served a down request or a full stop, so climbing can
            // start again once threadRequestedRunLevel is back at -1.
            goDownToRunLevelIsOngoing = false;
        }

        ///////////////////////////////////////////////////////////////////////
        // One-Minute-Timer - methodes

        private string runLevelControlOneMinuteTimer(string command)
        {
            // Controls the one-minute timer. "start" builds a new timer object and thread and
            // reports "ok" if it is running after one second; "stop" always reports "ok" unless an
            // exception escapes; "status" reports "running" or "stopped"; any other command
            // returns an empty string.
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Debug,
                Logging.TMModuleNames.Tm,
                "Run level control for OneMinuteTimer entered with parameter \"" + command + "\".");

            string back = "";

            try
            {
                switch (command)
                {
                    case "start":
                        // The running check below is made on the object just created, so a new
                        // thread is started unless that new object already reports running.
                        objectOneMinuteTimer = new TimerOneMinute();

                        if (!objectOneMinuteTimer.isRunningThreadOneMinuteTimer)
                        {
                            threadOneMinuteTimer = new Thread(objectOneMinuteTimer.startTimerEventStatisticTimer);
                            threadOneMinuteTimer.Name = "threadOneMinuteTimer";
                            threadOneMinuteTimer.Start();
                        }

                        // One second is allowed for the thread to set its running flag; if it has
                        // not done so yet, "error" is returned and goUpToRunLevel calls start
                        // again.
                        Thread.Sleep(1000);
                        if (objectOneMinuteTimer.isRunningThreadOneMinuteTimer) back = "ok";
                        else back = "error";

                        break;

                    case "stop":
                        // The flag is raised first, and the timer is then stopped directly half a
                        // second later.
                        objectOneMinuteTimer.StopThreadOneMinuteTimer = true;
                        Thread.Sleep(500);

                        try
                        {
                            objectOneMinuteTimer.stopTimerEventStatisticTimer();
                            
                            // Polls up to 10 × 100 ms = 1 second for the thread to finish, then
                            // aborts it anyway.
                            for (int i = 0; i < 10; i++)
                            {
                                Thread.Sleep(100);
                                if (!objectOneMinuteTimer.isRunningThreadOneMinuteTimer) break;
                            }
                            // Any exception in this block, including from Abort, is swallowed so
                            // that the stop still reports "ok".
                            threadOneMinuteTimer.Abort();	//Abort this thread
                            
                        }
                        catch 
                        { }
                        try
                        {
                            // Dropping the reference makes "status" report "stopped" and makes the
                            // next "start" build a fresh timer.
                            objectOneMinuteTimer = null;
                        }
                        catch { }
                        back = "ok";
                        break;

                    case "status":
                        // Checks for null first, so "status" works before the first start and
                        // after a stop.
                        if (objectOneMinuteTimer != null && objectOneMinuteTimer.isRunningThreadOneMinuteTimer)
                            back = "running";
                        else
                            back = "stopped";
                        break;
                }
            }
            catch (Exception err)
            {
                Logging.logMessage(
                    Logging.SyslogSeverityTypes.Error,
                    Logging.TMModuleNames.Tm,
                    "Error in run level contol for OneMinuteTimer: " + err.ToString());
                // Any error that escapes a case turns the result into "error", which both
                // run-level loops treat as not done.
                back = "error";
            }
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Debug,
                Logging.TMModuleNames.Tm,
                "Run level control for OneMinuteTimer finished with result \"" + back + "\".");

            return back;
        }

        ///////////////////////////////////////////////////////////////////////
        // Action - methodes

        private string runLevelControlActions(string command)
        {
            // Controls the action loop with the same start, stop and status contract as the
            // one-minute timer, except that stop waits longer.
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Debug,
                Logging.TMModuleNames.Tm,
                "Run level control for ActionLoop entered with parameter \"" + command + "\".");

            string back = "";

            try
            {
                switch (command)
                {
                    case "start":

                        objectProcessActionThreadLoop = new Action();

                        if (!objectProcessActionThreadLoop.isRunningThreadAction)
                        {
                            threadProcessActionThreadLoop = new Thread(objectProcessActionThreadLoop.ProcessActionThreadLoop);
                            threadProcessActionThreadLoop.Name = "threadProcessActionThreadLoop";
                            // The stop flag is cleared before the thread starts so that its loop
                            // does not exit at once.
                            objectProcessActionThreadLoop.StopThreadAction = false;
                            threadProcessActionThreadLoop.Start();
                        }

                        Thread.Sleep(1000);
                        if (objectProcessActionThreadLoop.isRunningThreadAction) back = "ok";
                        else back = "error";

                        break;

                    case "stop":

                        objectProcessActionThreadLoop.StopThreadAction = true;

                        // Waits up to 20 × 500 ms = 10 seconds for the loop to see the stop flag
                        // before the thread is aborted.
                        for (int i = 0; i < 20; i++)
                        {
                            Thread.Sleep(500);
                            if (!objectProcessActionThreadLoop.isRunningThreadAction) break;
                        }
                        try
                        {
                            threadProcessActionThreadLoop.Abort(); //Abort this thread
                        }
                        catch
                        { }
                        try
                        {
                            objectProcessActionThreadLoop = null;
                        }
                        catch { }
                        back = "ok";
                        break;

                    case "status":
                        // Reports "stopped" when the object is null, which is the case before the
                        // first start and after every stop.
                        if (objectProcessActionThreadLoop != null && objectProcessActionThreadLoop.isRunningThreadAction)
                            back = "running";
                        else
                            back = "stopped";
                        break;
                }
            }
            catch (Exception err)
            {
                Logging.logMessage(
                    Logging.SyslogSeverityTypes.Error,
                    Logging.TMModuleNames.Tm,
                    "Error in run level contol for ActionLoop: " + err.ToString());
                back = "error";
            }
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Debug,
                Logging.TMModuleNames.Tm,
                "Run level control for ActionLoop finished with result \"" + back + "\".");

            return back;
        }

        ///////////////////////////////////////////////////////////////////////
        // Server - methodes

        private string runLevelControlTcpServerListenerConfig(string command)
        {
            // Controls the listener for configuration connections, with the same contract: start
            // with a one-second check, stop within up to ten seconds followed by an abort, and a
            // null-safe status.
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Debug,
                Logging.TMModuleNames.Tm,
                "Run level control for TcpServerListenerConfig entered with parameter \"" + command + "\".");

            string back = "";

            try
            {
                switch (command)
                {
                    case "start":

                        // The listener reads its settings from AppProperties, so TMConfigPort and
                        // TMConfigBindToIP must be loaded at level 1 before level 6 is reached.
                        objectServerConfig = new ServerThreadConfig();

                        if (!objectServerConfig.isRunningThreadConfig)
                        {
                            threadServerConfig = new Thread(objectServerConfig.startThreadConfigListenerLoop);
                            threadServerConfig.Name = "threadServerConfig";
                            objectServerConfig.StopThreadConfigLoop = false;
                            threadServerConfig.Start();
                        }

                        Thread.Sleep(1000);
                        if (objectServerConfig.isRunningThreadConfig) back = "ok";
                        else back = "error";

                        break;

                    case "stop":

                        // Setting the flag on a null object throws, and the outer catch then
                        // returns "error", so this level is not decremented.
                        objectServerConfig.StopThreadConfigLoop = true;
                                                
                        for (int i = 0; i < 20; i++)
                        {
                            Thread.Sleep(500);
                            if (!objectServerConfig.isRunningThreadConfig) break;
                        }
                        try
                        {
                            // Runs even after a clean exit, where the exception raised by aborting
                            // a finished thread is swallowed.
                            threadServerConfig.Abort(); //Abort this thread
                        }
                        catch 
                        { }
                        try
                        {
                            objectServerConfig = null;
                        }
                        catch { }
                        back = "ok";
                        break;

                    case "status":
                        if (objectServerConfig != null && objectServerConfig.isRunningThreadConfig)
                            back = "running";
                        else
                            back = "stopped";
                        break;
                }
            }
            catch (Exception err)
            {
                Logging.logMessage(
                                   Logging.SyslogSeverityTypes.Error,
                                   Logging.TMModuleNames.Tm,
                                   "Error in run level contol for TcpServerListenerConfig: " + err.ToString());
                back = "error";
            }
            Logging.logMessage(
               Logging.SyslogSeverityTypes.Debug,
               Logging.TMModuleNames.Tm,
               "Run level control for TcpServerListenerConfig finished with result \"" + back + "\".");

            return back;
        }

        private string runLevelControlTcpServerListenerData(string command)
        {
            // Controls the listener for event data connections, using the same start, stop and
            // status contract as the other listeners.
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Debug,
                Logging.TMModuleNames.Tm,
                "Run level control for TcpServerListenerData entered with parameter \"" + command + "\".");

            string back = "";

            try
            {
                switch (command)
                {
                    case "start":

                        // A new object replaces the old reference on every start, including the
                        // retries goUpToRunLevel makes after an "error".
                        objectServerData = new ServerThreadData();

                        if (!objectServerData.isRunningThreadData)
                        {
                            threadServerData = new Thread(objectServerData.startThreadDataListenerLoop);
                            threadServerData.Name = "threadServerData";
                            objectServerData.StopThreadDataLoop = false;
                            threadServerData.Start();
                        }

                        Thread.Sleep(1000);
                        if (objectServerData.isRunningThreadData) back = "ok";
                        else back = "error";

                        break;

                    case "stop":

                        // The listener loop is asked to stop first and aborted only after up to
                        // ten seconds of polling.
                        objectServerData.StopThreadDataLoop = true;

                        for (int i = 0; i < 20; i++) 
                        {
                            Thread.Sleep(500);
                            if (!objectServerData.isRunningThreadData) break;
                        }
                        try
                        {
                            threadServerData.Abort(); //Abort this thread
                        }
                        catch 
                        { }
                        try
                        {
                            objectServerData = null;
                        }
                        catch { }
                        back = "ok";
                        break;

                    case "status":
                        // A status of "running" is what lets goUpToRunLevel advance past level 7.
                        if (objectServerData != null && objectServerData.isRunningThreadData)
                            back = "running";
                        else
                            back = "stopped";
                        break;
                }
            }
            catch (Exception err)
            {
                Logging.logMessage(
                                   Logging.SyslogSeverityTypes.Error,
                                   Logging.TMModuleNames.Tm,
                                   "Error in run level contol for TcpServerListenerData: " + err.ToString());
                back = "error";
            }
            Logging.logMessage(
               Logging.SyslogSeverityTypes.Info,
               Logging.TMModuleNames.Tm,
               "Run level control for TcpServerListenerData finished with result \"" + back + "\".");

            return back;
        }

        private string runLevelControlTcpServerListenerRTV(string command)
        {
            // Controls the listener for RTV connections, using the same start, stop and status
            // contract as the other listeners.
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Debug,
                Logging.TMModuleNames.Tm,
                "Run level control for TcpServerListenerRTV entered with parameter \"" + command + "\".");

            string back = "";

            try
            {
                switch (command)
                {
                    case "start":

                        objectServerRTV = new ServerThreadRTV();

                        if (!objectServerRTV.isRunningThreadRTV)
                        {
                            threadServerRTV = new Thread(objectServerRTV.startThreadRTVListenerLoop);
                            threadServerRTV.Name = "threadServerRTV";
                            // The flag is cleared before Start, as in the other listener controls,
                            // so a fresh loop does not stop at once.
                            objectServerRTV.StopThreadRTVLoop = false;
                            threadServerRTV.Start();
                        }

                        Thread.Sleep(1000);
                        if (objectServerRTV.isRunningThreadRTV) back = "ok";
                        else back = "error";

                        break;

                    case "stop":

                        // Level 8 is stopped before the data and configuration listeners, in
                        // reverse order of startup.
                        objectServerRTV.StopThreadRTVLoop = true;

                        for (int i = 0; i < 20; i++) 
                        {
                            Thread.Sleep(500);
                            if (!objectServerRTV.isRunningThreadRTV) break;
                        }
                        try
                        {
                            threadServerRTV.Abort(); //Abort this thread
                        }
                        catch
                        { }
                        try
                        {
                            objectServerRTV = null;
                        }
                        catch { }
                        back = "ok";
                        break;

                    case "status":
                        // Reports "stopped" whenever the object is null or its thread has cleared
                        // its running flag.
                        if (objectServerRTV != null && objectServerRTV.isRunningThreadRTV)
                            back = "running";
                        else
                            back = "stopped";
                        break;
                }
            }
            catch (Exception err)
            {
                Logging.logMessage(
                                   Logging.SyslogSeverityTypes.Error,
                                   Logging.TMModuleNames.Tm,
                                   "Error in run level contol for TcpServerListenerRTV: " + err.ToString());
                back = "error";
            }
            Logging.logMessage(
               Logging.SyslogSeverityTypes.Debug,
               Logging.TMModuleNames.Tm,
               "Run level control for TcpServerListenerRTV finished with result \"" + back + "\".");

            return back;
        }

        ///////////////////////////////////////////////////////////////////////
        // Process - methodes

        private string runLevelControlProcessEvents(string command)
        {
            // Controls the event-processing thread, the last component up and the first one down,
            // using the same start, stop and status contract.
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Debug,
                Logging.TMModuleNames.Tm,
                "Run level control for ProcessEvents entered with parameter \"" + command + "\".");

            string back = "";

            try
            {
                switch (command)
                {
                    case "start":

                        // Started at level 9 only after the database has answered in the same
                        // step.
                        objectProcessEvents = new ProcessEventsClass();

                        if (!objectProcessEvents.isRunningThreadProcessEvents)
                        {
                            threadProcessEvents = new Thread(objectProcessEvents.startThreadProcessEventsLoop);
                            threadProcessEvents.Name = "threadProcessEvents";
                            objectProcessEvents.StopThreadProcessEventsLoop = false;
                            threadProcessEvents.Start();
                        }

                        Thread.Sleep(1000);
                        if (objectProcessEvents.isRunningThreadProcessEvents) back = "ok";
                        else back = "error";

                        break;

                    case "stop":

                        // The event rescue pre-alert was already raised five seconds earlier by
                        // goDownToRunLevel, before this stop flag is set.
                        objectProcessEvents.StopThreadProcessEventsLoop = true;

                        for (int i = 0; i < 20; i++) 
                        {
                            Thread.Sleep(500);
                            if (!objectProcessEvents.isRunningThreadProcessEvents) break;
                        }
                        try
                        {
                            threadProcessEvents.Abort(); //Abort this thread
                        }
                        catch
                        { }
                        try
                        {
                            objectProcessEvents = null;
                        }
                        catch { }
                        back = "ok";
                        break;

                    case "status":
                        // Once this reports "running", goUpToRunLevel clears the rescue pre-alert
                        // and reaches level 9.
                        if (objectProcessEvents != null && objectProcessEvents.isRunningThreadProcessEvents)
                            back = "running";
                        else
                            back = "stopped";
                        break;
                }
            }
            catch (Exception err)
            {
                Logging.logMessage(
                                   Logging.SyslogSeverityTypes.Error,
                                   Logging.TMModuleNames.Tm,
                                   "Error in run level contol for ProcessEvents: " + err.ToString());
                back = "error";
            }
            Logging.logMessage(
               Logging.SyslogSeverityTypes.Debug,
               Logging.TMModuleNames.Tm,
               "Run level control for ProcessEvents finished with result \"" + back + "\".");

            return back;
        }

        // Rescue

        private string runLevelControlEventRescue(string command)
        {
            // Controls the event rescue thread at level 2; its object must exist before levels 9
            // up and down touch its pre-alert flag.
            Logging.logMessage(
                Logging.SyslogSeverityTypes.Debug,
                Logging.TMModuleNames.Tm,
                "Run level control for RescueSystem entered with parameter \"" + command + "\".");

            string back = "";

            try
            {
                switch (command)
                {
                    case "start":

                        // A new object starts with its own flags, so a pre-alert left on an
                        // earlier object does not carry over.
                        objectEventRescue = new EventRescue();

                        if (!objectEventRescue.isRunningThreadEventRescue)
                        {
                            threadEventRescue = new Thread(objectEventRescue.startThreadEventRescueLoop);
                            threadEventRescue.Name = "threadEventRescue";
                            objectEventRescue.StopThreadEventRescueLoop = false;
                            threadEventRescue.Start();
                        }

                        Thread.Sleep(1000);
                        if (objectEventRescue.isRunningThreadEventRescue) back = "ok";
                        else back = "error";

                        break;

                    case "stop":

                        // Called only after the descent from level 2 has given buffered events up
                        // to 30 seconds to be handled.
                        objectEventRescue.StopThreadEventRescueLoop = true;

                        for (int i = 0; i < 20; i++)
                        {
                            Thread.Sleep(500);
                            if (!objectEventRescue.isRunningThreadEventRescue) break;
                        }
                        try
                        {
                            // Aborted even after the loop ended on its own; the exception that may
                            // cause is swallowed.
                            threadEventRescue.Abort(); //Abort this thread
                        }
                        catch
                        { }
                        try
                        {
                            objectEventRescue = null;
                        }
                        catch { }
                        back = "ok";
                        break;

                    case "status":
                        if (objectEventRescue != null && objectEventRescue.isRunningThreadEventRescue)
                            back = "running";
                        else
                            back = "stopped";
                        break;
                }
            }
            catch (Exception err)
            {
                Logging.logMessage(
                                   Logging.SyslogSeverityTypes.Error,
                                   Logging.TMModuleNames.Tm,
                                   "Error in run level contol for EventRescue: " + err.ToString());
                back = "error";
            }
            Logging.logMessage(
               Logging.SyslogSeverityTypes.Debug,
               Logging.TMModuleNames.Tm,
               "Run level control for EventRescue finished with result \"" + back + "\".");

            return back;
        }

        ///////////////////////////////////////////////////////////////////////
        // Checkups - methodes

        private bool checkDatabaseAgaintTMVersion(string DBVersion)
        {
            // Accepts the database only when its version string starts with this assembly's major
            // and minor numbers plus a dot; every failure path sets the emergency stop.
            if (DBVersion.Length != 0)
            {
                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                System.Reflection.AssemblyName assemblyName = thisExe.GetName();

                Version TMVersion = assemblyName.Version;


                if (DBVersion.StartsWith(TMVersion.Major.ToString() + "." + TMVersion.Minor.ToString() + "."))
                {
                    return true;
                }
                else
                {
                    Logging.logMessage(
                        Logging.SyslogSeverityTypes.Error,
                        Logging.TMModuleNames.Tm,
                        "TM's version does not fit to DB's version! Service can not start!");
                }
            }
            else
            {
                Logging.logMessage(
                        Logging.SyslogSeverityTypes.Error,
                        Logging.TMModuleNames.Tm,
                        "DB's version not available! Service can not start!");
            }

            // Setting 0 without raising goDownToRunLevelIsOngoing ends the climb, and since
            // workingThreadLoop never resets it, the service does not climb again.
            threadRequestedRunLevel = 0;

            // On the next pass workingThreadLoop reacts to this flag by calling
            // initiateStopOfTMService.
            TMServiceStopEmergenycRequest = true;

            return false;
        }

        ///////////////////////////////////////////////////////////////////////
        // More-Service

        private void initiateStopOfTMService()
        {
            try
            {
                // Looks the service up by name and asks the service controller to stop it, which
                // in turn runs OnStop and stoppingTMThreads; any exception, including a lookup
                // failure, is swallowed, so the next pass of the loop tries again.
                ServiceController service = new ServiceController("DalleTra TM");

                if (service.ServiceName == "DalleTra TM")
                {
                    // The two-second pause happens on the main thread before the stop request is
                    // sent.
                    Thread.Sleep(2000);
                    service.Stop();
                }
            }
            catch
            { }
        }
        #region Component Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; the component threads are stopped by
            // stoppingTMThreads, not by Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoLog = true;
            this.CanHandlePowerEvent = false;
            this.CanPauseAndContinue = false;
            this.CanShutdown = true;
            this.CanStop = true;
            this.ServiceName = "Dalletra TM";

        }
        #endregion
    }
}
