/*
 * Runs as a Windows service whose start launches one background thread. That thread checks the SQL
 * server and the database, creating the database when two version reads 30 s apart both come back
 * empty. It then brings the service up through run levels 1 to 4: settings from the database, then
 * the minute timer thread, then two maintenance event threads. Afterwards it loops about once a
 * minute, climbing back up, performing drops posted through requestedRunLevelDown, and stopping
 * the service through the service controller when DBMServiceStopEmergenycRequest is set. Stop and
 * shutdown raise a flag, step down to level 0 and abort that thread.
 */
using System;
using System.ServiceProcess;
using System.Configuration;
using System.Threading;

namespace DBMaintenance
{
    /// <summary>
    /// Levels move one step at a time, upward in goUpToRunLevel and downward in goDownToRunLevel,
    /// so currentRunLevel counts the layers currently started.
    /// </summary>
    public class DBMaintenance : ServiceBase
    {
        #region Business Methods
        #region private member variables
        /// <summary>
        /// true ends the main loop, the climb and the 500 ms wait loops. workingThreadLoop holds it
        /// true while its startup checks run, and DBMaintenanceStop sets it true to shut down.
        /// </summary>
        private bool DBMaintenanceStopRequest;
        private Thread threadMainDBMThread;
        #endregion

        #region minute timer
        /// <summary>
        /// Created once with the service and reused across starts and stops, unlike the two
        /// maintenance event objects, which each start command replaces with a new instance.
        /// </summary>
        private Timer objectMinuteTimer = new Timer();
        private Thread threadMinuteTimer;
        #endregion

        #region maintenance events thread 1
        /// <summary>
        /// Each start command assigns a new instance here and each stop command sets it to null,
        /// which is why the status command tests for null.
        /// </summary>
        private MaintenanceEvents1 objectMaintenanceEvents1;
        private Thread threadMaintenanceEvents1;
        /// <summary>
        /// Set on startup failures and on a version mismatch. While it is true, each pass of the
        /// main loop asks the service controller to stop this service.
        /// </summary>
        public static bool DBMServiceStopEmergenycRequest = false;
        #endregion

        #region maintenance events thread 2
        private MaintenanceEvents2 objectMaintenanceEvents2;
        private Thread threadMaintenanceEvents2;
        #endregion

        #region run level control
        /// <summary>
        /// -1 means no pending request. Any other value is the lowest level asked for since the
        /// last drop was handled, and while it is not -1 goUpToRunLevel refuses to climb.
        /// </summary>
        private static short threadRequestedRunLevel = -1;
        /// <summary>
        /// Ranges from 0 to 4 in normal operation; goDownToRunLevel forces any other value back to
        /// 0.
        /// </summary>
        public static short currentRunLevel = 0;
        /// <summary>
        /// Raised by requestedRunLevelDown and cleared when goDownToRunLevel finishes. While it is
        /// raised, upward climbing is blocked and the 60 s waits end early, so the drop is carried
        /// out quickly.
        /// </summary>
        private static bool goDownToRunLevelIsOngoing = false;
        #endregion

        public DBMaintenance()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns as soon as the worker thread has been started; all database work happens on that
        /// thread.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            DBMaintananceStart();
        }

        protected override void OnStop()
        {
            DBMaintenanceStop();
        }

        /// <summary>
        /// Called at system shutdown because InitializeComponent sets CanShutdown; it takes the
        /// same stop path as OnStop.
        /// </summary>
        protected override void OnShutdown()
        {
            DBMaintenanceStop();
        }

        /// <summary>
        /// Counters, running flags and debug levels are reset before the worker thread exists, so
        /// that thread starts from known values. The debug levels stay 0 until the config file has
        /// been read.
        /// </summary>
        private void DBMaintananceStart()
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.DBMaintenance, "DBM startup requested.");
            Logging.initializeEventLog();
            AppProperties.DebugLevelToDatabase = 0;
            AppProperties.DebugLevelToEventLog = 0;

            AppProperties.timerProcessRunning = false;
            AppProperties.WatchdogMaintenanceEvents1Count = 0;
            AppProperties.WatchdogMaintenanceEvents2Count = 0;
            AppProperties.DBMProcessRunningEvents1 = false;
            AppProperties.DBMProcessRunningEvents2 = false;
            AppProperties.lastTXTFilePathCheck = System.DateTime.UtcNow;

            // read Properties from local config file
            try
            {
                // If the config file cannot be read, no worker thread is started, yet OnStart
                // still returns normally.
                if(readProperiesFromLocalConfigFile())
                {
                    threadMainDBMThread = new Thread(workingThreadLoop);
                    threadMainDBMThread.Priority = ThreadPriority.BelowNormal;
                    threadMainDBMThread.Start();
                }
                else
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Alert, Logging.DBMModuleNames.DBMaintenance, "Service was not able to retrieve configuration from config file, start aborted.");

                }
            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Alert, Logging.DBMModuleNames.DBMaintenance, "Error starting main thread! " + ex.Message);
            }  
        }

        /// <summary>
        /// Runs on the service control thread while the worker may still be inside its loop. The
        /// flag makes the loop and its waits exit, and the first drop stops the layers. The worker
        /// thread is then aborted, and the second drop to 0 catches a level raised by a climb step
        /// that was already in progress.
        /// </summary>
        private void DBMaintenanceStop()
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.DBMaintenance, "DBM shutdown requested.");
            DBMaintenanceStopRequest = true;
            Thread.Sleep(500);
            goDownToRunLevel(0);
            Thread.Sleep(500);

            try
            {
                // The empty catch also covers the case where the config read failed and no worker
                // thread was ever created.
                threadMainDBMThread.Abort();
            }
            catch { }
            Thread.Sleep(500);
            goDownToRunLevel(0);
        }

        /// <summary>
        /// Main working entrance of the service
        /// </summary>
        private void workingThreadLoop()
        {

            // Held true while the startup checks below run, so the loop is not entered early. Each
            // branch of those checks clears it again, and the failure branches also set the
            // emergency request.
            DBMaintenanceStopRequest = true;


            if(SQLConnect.SQLServerAvailable() == true)
            {
                Thread.Sleep(15000);
                // responds SQL Server ?

                // DalleTraDB available ?
                if (SQLConnect.getDalleTraDBVersion().Length == 0)
                {
                    // The database is created only if a second version read, 30 s after the first,
                    // is also empty.
                    Thread.Sleep(30000);
                    // second check
                    if (SQLConnect.getDalleTraDBVersion().Length == 0)
                    {
                        // install new DB
                        if( SQLConnect.createDalleTraDB() == true )
                        {
                            DBMaintenanceStopRequest = false;
                        }
                        else
                        {
                            Logging.logMessage(Logging.SyslogSeverityTypes.Alert, Logging.DBMModuleNames.DBMaintenance, "Error in creating DalleTra database. Stopping service now!");
                            DBMaintenance.DBMServiceStopEmergenycRequest = true;
                            // the loop below handles the emergency stop; run level 0 keeps it from going up
                            threadRequestedRunLevel = 0;
                            DBMaintenanceStopRequest = false;
                            
                        }
                    }
                    else
                    {
                        // SQL-Server slowed down, check a second time should solve the problem
                        Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.DBMaintenance, "SQL database was responding very slow during startup test. Doublecheck tests stopped installing new DalleTra database, tables and records.");
                        DBMaintenanceStopRequest = false;
                    }
                }
                else
                {
                    DBMaintenanceStopRequest = false;
                }
            }
            else
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Alert, Logging.DBMModuleNames.DBMaintenance, "Error in connecting to SQL server. Stopping service now!");
                DBMaintenance.DBMServiceStopEmergenycRequest = true;
                // the loop below handles the emergency stop; run level 0 keeps it from going up
                threadRequestedRunLevel = 0;
                DBMaintenanceStopRequest = false;
            }

            // Each pass climbs toward level 4 unless a drop is pending, then performs any pending
            // drop, then triggers the emergency stop if requested. It then waits up to 120 × 500
            // ms = 60 s, leaving the wait early when a stop or a drop is requested.
            while (DBMaintenanceStopRequest == false)
            {
                if (currentRunLevel < 4 && goDownToRunLevelIsOngoing == false && DBMaintenanceStopRequest == false)
                {
                    goUpToRunLevel(4);
                }

                if (goDownToRunLevelIsOngoing && DBMaintenanceStopRequest == false)
                {
                    // Example: an exception in readProperiesFromDB calls requestedRunLevelDown(0),
                    // so the climb breaks off and this call drops to 0. Resetting the request to
                    // -1 then lets the next pass, after the 60 s wait, climb again.
                    goDownToRunLevel(threadRequestedRunLevel);
                    threadRequestedRunLevel = -1;
                }

                if (DBMaintenanceStopRequest == true)
                {
                    // Reached when DBMaintenanceStop sets the flag while this pass is already
                    // running.
                    goDownToRunLevel(0);
                        
                }


                if (DBMaintenance.DBMServiceStopEmergenycRequest == true)
                {
                    // Stopping through the service controller leads to OnStop, which aborts this
                    // thread; until that happens, the request is repeated on each pass.
                    initiateStopOfDBMService();
                }
                for (int Counter = 0; Counter < 120; Counter++)
                {
                    if (DBMaintenanceStopRequest == true || goDownToRunLevelIsOngoing == true)
                    {
                        break;
                    }
                    Thread.Sleep(500);
                }
                
            }
        }
        /// <summary>
        /// reads local config-file for DBMaintenance.exe.config, located in DBM's application path
        /// </summary>
        /// <returns>true if succesfull</returns>
        private bool readProperiesFromLocalConfigFile()
        {
            // read Config-File
            try
            {
                // A missing DalleTraConnectionString makes ToString throw, and a non-numeric Debug
                // value makes Convert.ToInt16 throw; both return false. A missing Debug key gives
                // 0 for both levels, because Convert.ToInt16 returns 0 for a null string.
                AppProperties.ConnectionString = ConfigurationSettings.AppSettings["DalleTraConnectionString"].ToString();
                short readlevel = Convert.ToInt16(ConfigurationSettings.AppSettings["Debug"]);
                // Example: Debug=45 gives 45 & 7 = 5 for the event log and 45 / 8 = 5 for the
                // database.
                AppProperties.DebugLevelToEventLog = (short)(readlevel & 7);          // lower 3 bits, a value between 0..7
                AppProperties.DebugLevelToDatabase = (short)(readlevel/8);            // remaining upper bits
                return true;
            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Alert, Logging.DBMModuleNames.DBMaintenance, "Error reading config file: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// save requested glow down to threadRequestedRunLevel to let workingThreadLoop process it.
        /// </summary>
        /// <param name="levelDownTo">level for DBM to glow down to</param>
        public static void requestedRunLevelDown(short levelDownTo)
        {
            // Keeps the lowest target requested. Starting from -1, a request for 2 is stored; a
            // later request for 3 is ignored because 2 is not greater than 3; a request for 0
            // replaces the 2. Each stored request also raises goDownToRunLevelIsOngoing, so the
            // main loop's wait ends early.
            if (threadRequestedRunLevel == -1)
            {
                threadRequestedRunLevel = levelDownTo;
                goDownToRunLevelIsOngoing = true;
                return;
            }

            if (threadRequestedRunLevel > levelDownTo)
            {
                
                threadRequestedRunLevel = levelDownTo;
                goDownToRunLevelIsOngoing = true;
                return;
            }
            return;
        }

        /// <summary>
        /// controls running/starting/stopping of sub threads in the upwards requested run level steps
        /// </summary>
        /// <param name="requestedRunLevel">run level to glow up to</param>

        private void goUpToRunLevel(int requestedRunLevel)
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.DBMaintenance, "Run level control requested up from " + currentRunLevel.ToString() + " to " + requestedRunLevel.ToString());
            // Climbs one level per iteration by trying the step for currentRunLevel + 1. A step
            // that does not succeed leaves the level unchanged and is tried again after the 100 ms
            // pause. The loop ends when the target is reached or when a stop, a pending request or
            // a drop breaks it.
            while (currentRunLevel < requestedRunLevel)
            {
                // A pending request blocks the climb even when no drop is in progress; this is how
                // a failed version check or startup check keeps the service from rising.
                if (DBMaintenanceStopRequest == true || threadRequestedRunLevel != -1 || goDownToRunLevelIsOngoing)
                {
                    break;
                }


                switch (currentRunLevel + 1)
                {
                    // level 1 = SQL Connect to DalleTraDB open
                    case 1:
                        // Level 1 runs in this order: read the database version, run
                        // checkForDBUpdates, compare major and minor versions, load the settings
                        // from the database, copy them to the registry, then record the module as
                        // Up. Only completing all of these raises the level. A settings read that
                        // returns false without requesting a drop is retried after the 100 ms
                        // pause, and a version mismatch posts a request that breaks the loop.
                        AppProperties.databaseVersion = SQLConnect.getDalleTraDBVersion();
                        if (AppProperties.databaseVersion.Length > 0)
                        {
                            SQLConnect.checkForDBUpdates();


                            // version compare only on major and minor, not on revision or build since revision and build are not 
                            // fix or we don't have the enough information

                            // check DB version against DBM version
                            if (checkDatabaseAgaintDBMVersion(AppProperties.databaseVersion))
                            {
                                if (DBMConfig.readProperiesFromDB() == true)
                                {
                                    DBMConfig.writeProperiesToRegistry();
                                    // A missing module info record is created before it is set to
                                    // Up.
                                    if (Common.GetModulInfo() == false)
                                    {
                                        Common.CreateModulInfo();
                                    }
                                    Common.UpdateModulInfo("Up");
                                    // update module infos and indicate this Service is running by passing status "Up"
                                    currentRunLevel++;
                                }
                                else { /* error reading properies ... try again in next loop */}
                            }
                            else
                            {
                                // error in version compare, error message got already printet, here is to handle the termination since compare failed.
                               
                            }
                        }
                        else
                        {
                            // db version still 0 size; DB may create it .... Repeat connect a little later
                            for (int Counter = 0; Counter < 120; Counter++)
                            {
                                // While the version is still empty, this wait lasts up to 120 ×
                                // 500 ms = 60 s and ends early on a stop or a drop request.
                                if (DBMaintenanceStopRequest == true || goDownToRunLevelIsOngoing == true)
                                {
                                    break;
                                }
                                Thread.Sleep(500);
                            }
                        }

                        break;
                        // level 2 = DB SQL Timer (Config Timer)
                    case 2:
                        // The level rises only when a status check reports running. The result of
                        // start is ignored here, so even a successful start is counted on the next
                        // iteration's status check.
                        if (runLevelControlMinuteTimer("status") == "running")
                        {
                            Common.UpdateDBMaintananceStatus("Waiting for Job");
                            // just indicate that we are running now
                            currentRunLevel++;
                        }
                        else
                        {
                            // try to start ... or wait
                            runLevelControlMinuteTimer("start");
                        }
                        break;
                        // level 3 = DB SQL MaintenanceEvents
                    case 3:
                        // Each retried start builds a new MaintenanceEvents1 object, replacing the
                        // one from the previous attempt.
                        if (runLevelControlMaintenanceEvents1("status") == "running")
                        {
                            // just indicate that we are running now
                            currentRunLevel++;
                        }
                        else
                        {
                            // try to start ... or wait
                            runLevelControlMaintenanceEvents1("start");
                        }
                        break;
                    // level 4 = DB SQL MaintenanceEvents2
                    case 4:
                        // Level 4 is the last layer; once it reports running, currentRunLevel
                        // reaches 4 and the climb ends.
                        if (runLevelControlMaintenanceEvents2("status") == "running")
                        {
                            // just indicate that we are running now
                            currentRunLevel++;
                        }
                        else
                        {
                            // try to start ... or wait
                            runLevelControlMaintenanceEvents2("start");
                        }
                        break;

                }
                Thread.Sleep(100);
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.DBMaintenance, "Run level now is " + currentRunLevel.ToString() + ", timestamp=" + System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff" ));
                
            }
        }

        /// <summary>
        /// controls stopping of sub threads in the downwards requested run level steps
        /// </summary>
        /// <param name="requestedRunLevel">requested run level to glow down to</param>
        private void goDownToRunLevel(int requestedRunLevel)
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.DBMaintenance, "Run level control requested down from " + currentRunLevel.ToString() + " to " + requestedRunLevel.ToString());
            // Stops layers in the reverse of their start order, one level per iteration. Levels 2
            // to 4 drop only when their stop command returns ok; otherwise the same level is tried
            // again after 100 ms. Level 1 has no thread to stop and drops after writing the Down
            // status.
            while (currentRunLevel > requestedRunLevel)
            {
                switch (currentRunLevel)
                {
                    case 4:
                        // level 4 = DB SQL MaintenanceEvents2
                        if (runLevelControlMaintenanceEvents2("stop") == "ok")
                        {
                            currentRunLevel--;
                        }
                        break;
                    case 3:
                        // level 3 = DB SQL MaintenanceEvents
                        if (runLevelControlMaintenanceEvents1("stop") == "ok")
                        {
                            currentRunLevel--;
                        }
                        break;
                    case 2:

                        // level 2 = DBMaintenanceTimer
                        if (runLevelControlMinuteTimer("stop") == "ok")
                        {
                            currentRunLevel--;
                        }
                        break;
                    case 1:
                        // level 1 = SQL Connection to DalleTraDB open
                        Common.UpdateDBMaintananceStatus("Down");
                        Common.UpdateModulInfo("Down");
                        currentRunLevel--;
                        break;
                    default:
                        // Any level outside 1..4, such as a negative value, is forced to 0, which
                        // also ends the loop.
                        Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.DBMaintenance, "Run level was not 1..4, it was " + currentRunLevel.ToString());
                        currentRunLevel = 0;
                        break;
                }

                Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.DBMaintenance, "Run level now is " + currentRunLevel.ToString());
                Thread.Sleep(100);
            }
            // Clearing the flag here, once the target level is reached, lets the main loop climb
            // again on its next pass after it resets threadRequestedRunLevel to -1.
            goDownToRunLevelIsOngoing = false;
        }

        /// <summary>
        /// control the timer object for MinuteTimer (command=start|stop|status)
        /// </summary>
        /// <param name="command">can by "start", "stop" or "status".</param>
        /// <returns>ok|stopped|running|error</returns>
        private string runLevelControlMinuteTimer(string command)
        {

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.DBMaintenance, "Run level control for MinuteTimer entered with parameter \"" + command + "\".");

            // An unknown command matches no case and returns the empty string.
            string result = "";
            try
            {
                switch (command)
                {
                    // Starts a thread only when the timer's running flag is false, then waits 1 s
                    // and reports ok or error from that flag. A thread that is still starting
                    // after 1 s therefore reports error, and the caller's next status check
                    // decides.
                    case "start":
                        // if not running then start it and return "ok"

                        if (objectMinuteTimer.isRunningThreadMinuteTimer == false)
                        {
                            // start now

                            threadMinuteTimer = new Thread(objectMinuteTimer.startConfigTimer);
                            threadMinuteTimer.Priority = ThreadPriority.BelowNormal;
                            threadMinuteTimer.Start();
                        }

                        Thread.Sleep(1000);

                        if (objectMinuteTimer.isRunningThreadMinuteTimer == true)
                        {
                            result = "ok";
                            return result;
                        }
                        else
                        {
                            result = "error";
                            return result;
                        }


                    // The stop flag is set, stopConfigTimer is called after 500 ms, and the
                    // running flag is polled for up to 10 × 100 ms = 1 s. The thread is then
                    // aborted whether or not it has stopped. The normal path and the inner catch
                    // both return ok, so level 2 drops unless setting the flag itself throws.
                    case "stop":
                        // send stop to timer and wait to return


                        objectMinuteTimer.StopThreadMinuteTimer = true;
                        Thread.Sleep(500);
                        try
                        {
                            // stop timer
                            objectMinuteTimer.stopConfigTimer();

                            for (int Counter = 0; Counter < 10; Counter++)
                            {
                                Thread.Sleep(100);
                                if (objectMinuteTimer.isRunningThreadMinuteTimer == false)
                                {
                                    break;
                                }
                            }

                            try
                            {
                                // The empty catch also covers a timer thread that was never
                                // created.
                                threadMinuteTimer.Abort();
                            }
                            catch { }

                            result = "ok";
                            return result;
                        }
                        catch
                        {
                            result = "ok";
                            return result;
                        }


                    case "status":
                        // report whether the timer is running

                        if (objectMinuteTimer.isRunningThreadMinuteTimer)
                        {
                            result = "running";
                        }
                        else
                        {
                            result = "stopped";
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.DBMaintenance, "Error in run level contol for MinuteTimer: " + ex.ToString());
                result = "error";
            }
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.DBMaintenance, "Run level control for MinuteTimer finished with result \"" + result + "\".");
            return result;
        }

        /// <summary>
        /// control the timer object for MaintenanceEvents (command=start|stop|status)
        /// </summary>
        /// <param name="command">can by "start", "stop" or "status".</param>
        /// <returns>ok|stopped|running|error</returns>
        private string runLevelControlMaintenanceEvents1(string command)
        {

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.DBMaintenance, "Run level control for MaintenanceEvents-1 entered with parameter \"" + command + "\".");

            string result = "";
            try
            {
                switch (command)
                {
                    // Each start replaces objectMaintenanceEvents1 with a new instance before
                    // checking its running flag. Like the timer, it then waits 1 s and reports
                    // that flag as ok or error.
                    case "start":
                        // if not running then start it and return "ok"



                        objectMaintenanceEvents1 = new MaintenanceEvents1();

                        if (objectMaintenanceEvents1.isRunningThreadMaintenanceEvents == false)
                        {
                            // start now

                            threadMaintenanceEvents1 = new Thread(objectMaintenanceEvents1.startMaintenanceEvents);
                            threadMaintenanceEvents1.Priority = ThreadPriority.BelowNormal;
                            threadMaintenanceEvents1.Start();
                        }

                        Thread.Sleep(1000);

                        if (objectMaintenanceEvents1.isRunningThreadMaintenanceEvents == true)
                        {
                            result = "ok";
                            return result;
                        }
                        else
                        {
                            result = "error";
                            return result;
                        }


                    // Sets the object's stop flag and polls its running flag every 500 ms, up to
                    // 600 polls or about 300 s. The thread is then aborted and the object dropped,
                    // whether or not it stopped.
                    case "stop":
                        // send stop to timer and wait to return


                        objectMaintenanceEvents1.stopMaintenanceEvents = true;

                        for (int Counter = 0; Counter < 600; Counter++)
                        {
                            Thread.Sleep(500);
                            if(objectMaintenanceEvents1.isRunningThreadMaintenanceEvents == false)
                            {
                                break;
                            }
                        }

                            try
                            {
                                threadMaintenanceEvents1.Abort();
                            }
                            catch { }

                            try
                            {
                                // Dropping the reference makes the status command report stopped.
                                objectMaintenanceEvents1 = null;
                            }
                            catch { }



                            result = "ok";
                            return result;

                    case "status":
                        // report whether the maintenance events thread is running

                        if (objectMaintenanceEvents1 != null && objectMaintenanceEvents1.isRunningThreadMaintenanceEvents)
                        {
                            result = "running";
                        }
                        else
                        {
                            result = "stopped";
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.DBMaintenance, "Error in run level contol for MaintenanceEvents-1: " + ex.ToString());
                result = "error";
            }
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.DBMaintenance, "Run level control for MaintenanceEvents-1 finished with result \"" + result + "\".");
            return result;
        }

        #region runLevelControlMaintenanceEvents2

        /// <summary>
        /// control the thread object for MaintenanceEvents2 (command=start|stop|status)
        /// </summary>
        /// <param name="command">can by "start", "stop" or "status".</param>
        /// <returns>ok|stopped|running|error</returns>
        private string runLevelControlMaintenanceEvents2(string command)
        {

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.DBMaintenance, "Run level control for MaintenanceEvents-2 entered with parameter \"" + command + "\".");

            string result = "";
            try
            {
                switch (command)
                {
                    // Follows the same pattern as the MaintenanceEvents1 control, using its own
                    // fields; each start assigns a new MaintenanceEvents2 instance.
                    case "start":
                        // if not running then start it and return "ok"



                        objectMaintenanceEvents2 = new MaintenanceEvents2();

                        if (objectMaintenanceEvents2.isRunningThreadMaintenanceEvents == false)
                        {
                            // start now

                            threadMaintenanceEvents2 = new Thread(objectMaintenanceEvents2.startMaintenanceEvents);
                            threadMaintenanceEvents2.Priority = ThreadPriority.BelowNormal;
                            threadMaintenanceEvents2.Start();
                        }

                        Thread.Sleep(1000);

                        if (objectMaintenanceEvents2.isRunningThreadMaintenanceEvents == true)
                        {
                            result = "ok";
                            return result;
                        }
                        else
                        {
                            result = "error";
                            return result;
                        }


                    // Waits up to 600 × 500 ms = 300 s for the thread to report that it has
                    // stopped, then aborts it regardless.
                    case "stop":
                        // send stop to timer and wait to return


                        objectMaintenanceEvents2.stopMaintenanceEvents = true;

                        for (int Counter = 0; Counter < 600; Counter++)
                        {
                            Thread.Sleep(500);
                            if (objectMaintenanceEvents2.isRunningThreadMaintenanceEvents == false)
                            {
                                break;
                            }
                        }

                        try
                        {
                            threadMaintenanceEvents2.Abort();
                        }
                        catch { }

                        try
                        {
                            // Leaving the field null makes the status command below report
                            // stopped.
                            objectMaintenanceEvents2 = null;
                        }
                        catch { }



                        result = "ok";
                        return result;

                    case "status":
                        // report whether the maintenance events thread is running

                        if (objectMaintenanceEvents2 != null && objectMaintenanceEvents2.isRunningThreadMaintenanceEvents)
                        {
                            result = "running";
                        }
                        else
                        {
                            result = "stopped";
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.DBMaintenance, "Error in run level contol for MaintenanceEvents-2: " + ex.ToString());
                result = "error";
            }
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.DBMaintenance, "Run level control for MaintenanceEvents-2 finished with result \"" + result + "\".");
            return result;
        }
        #endregion

        /// <summary>
        /// Check for database's version against DBM's version. If varies or element not available -> service gets turned down.
        /// </summary>
        /// <param name="DBVersion">Database's version element of the record with DBMID = 1 in the table DBMaintanance</param>
        /// <returns></returns>
        private bool checkDatabaseAgaintDBMVersion(string DBVersion)
        {
            if (DBVersion.Length > 0)
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                System.Reflection.AssemblyName assemblyName = assembly.GetName();
                System.Version version = assemblyName.Version;
                int major = version.Major;
                string compareVersion = major.ToString() + "." + version.Minor.ToString() + ".";
                if (DBVersion.StartsWith(compareVersion))
                {
                    // expected value implmented
                }
                else
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.DBMaintenance, "DBM's version (" + compareVersion + ") does not fit to DB's version (" + DBVersion + ")! Service can not start!");
                    // On failure, the request for level 0 blocks further climbing, and the
                    // emergency flag makes the main loop stop the service.
                    threadRequestedRunLevel = 0;
                    DBMaintenance.DBMServiceStopEmergenycRequest = true;
                    return false;
                }
            }
            else
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.DBMaintenance, "DB's version not available! Service can not start!");
                threadRequestedRunLevel = 0;
                DBMaintenance.DBMServiceStopEmergenycRequest = true;
                return false;
            }
            // we have DB's and DBM's version running .... !

            return true;
        }

        private static void initiateStopOfDBMService()
        {
            // The name must match the ServiceName set in InitializeComponent. The 2 s pause comes
            // before Stop, which makes the service manager call OnStop on another thread.
            ServiceController sc = new ServiceController("DalleTra DBMaintenance");
            if (sc.ServiceName == "DalleTra DBMaintenance")
            {
                Thread.Sleep(2000);
                sc.Stop();
            }
        }
        #endregion

        #region Automatically generated Component Designer code
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// CanShutdown enables the OnShutdown override and CanStop the OnStop override; pause,
        /// continue and power events are not offered.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoLog = true;
            this.CanHandlePowerEvent = false;
            this.CanPauseAndContinue = false;
            this.CanShutdown = true;
            this.CanStop = true;
            this.ServiceName = "DalleTra DBMaintenance";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion        
    }
}
