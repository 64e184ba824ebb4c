/*
 * Runs as a Windows service that hosts a supervisor thread, which starts and stops the collector,
 * sender and one-minute timer threads. OnStart only launches the supervisor and returns. OnStop
 * and OnShutdown set a stop flag and wait up to 10 seconds for the supervisor to end. The
 * supervisor reads the registry into AppProperties, runs the three workers until a stop or restart
 * request, stops them, and reads again, so a new configuration takes effect through a full stop
 * and start of the workers. A failed read is retried after about a minute.
 */
using System;
using System.Threading;
using System.ServiceProcess;

namespace EventToSyslogService
{
    public class EventToSyslogService : ServiceBase
    {
        private const string BASEKEYGROUP = @"SOFTWARE";
        private const string BASEKEYCOMPANY = @"SOFTWARE\DalleTra";
        private const string BASEREGISTRY = @"SOFTWARE\DalleTra\EventToSyslog";

        // Variables for thread control
        private bool EventToSyslogServiceStopRequest;
        /// <summary>
        /// The supervisor thread runs workingThreadLoop. The three worker threads below are created
        /// again on each pass of that loop.
        /// </summary>
        private Thread threadMainEventToSyslogThread;
        private Thread threadEventThreadCollector;
        private Thread threadSyslogSender;
        private Thread threadOneMinuteTimer;

        // Objects needed for thread control
        private EventThreadCollector objectEventThreadCollector;
        private SyslogSender objectSyslogSender;
        private OneMinuteTimer objectOneMinuteTimer;

        public EventToSyslogService()
        {
            // AutoLog makes ServiceBase report start and stop in the Application event log.
            this.AutoLog = true;
            this.CanPauseAndContinue = false;
            // With CanShutdown, OnShutdown runs at system shutdown and takes the same stop path as
            // OnStop.
            this.CanShutdown = true;
            this.CanStop = true;
            this.ServiceName = "DalleTra EventToSyslog";
        }

        protected override void OnStart(string[] args)
        {
            startingEventToSyslogThreads();
        }

        protected override void OnStop()
        {
            stoppingEventToSyslogThreads();
        }

        protected override void OnShutdown()
        {
            stoppingEventToSyslogThreads();
        }

        internal void startingEventToSyslogThreads()
        {
            Logging.initializeEventLog();
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.ETSSModuleNames.EventToSyslogService, "EventToSyslog startup requested.");
            // Cleared before the supervisor starts, so a flag left from an earlier stop does not
            // end the new loop at once.
            EventToSyslogServiceStopRequest = false;
            threadMainEventToSyslogThread = new Thread(this.workingThreadLoop);
            threadMainEventToSyslogThread.Start();
        }

        internal void stoppingEventToSyslogThreads()
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.ETSSModuleNames.EventToSyslogService, "EventToSyslog shutdown requested.");
            EventToSyslogServiceStopRequest = true;
            // Waits up to 10 seconds. Inside that time the supervisor runs stoppingThreads, where
            // the two worker joins can take 5 seconds each, so Abort is only reached if these
            // waits run out.
            if (!threadMainEventToSyslogThread.Join(10000))
            {
                threadMainEventToSyslogThread.Abort();
            }
        }

        // Reads the settings and runs the threads until a stop or a restart (newer configuration) is requested
        private void workingThreadLoop()
        {
            while (!EventToSyslogServiceStopRequest)
            {
                // Cleared before the read, so a restart request from the previous pass does not
                // end this pass immediately.
                AppProperties.initiateRestart = false;
                // When the read fails, no worker threads exist, and the else branch only waits.
                if (readProperiesFromRegistry())
                {
                    startingThreads();
                    while (!EventToSyslogServiceStopRequest && !AppProperties.initiateRestart)
                    {
                        Thread.Sleep(500);
                    }
                    // Stopping the workers before the next read keeps them from running while
                    // AppProperties is rewritten.
                    stoppingThreads();
                }
                else
                {
                    // 120 waits of 500 ms add up to about 60 seconds before the next read. A stop
                    // request ends the wait at the next half-second step.
                    for (int i = 0; i < 120 && !EventToSyslogServiceStopRequest; i++)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
        }

        /// <summary>
        /// Each pass creates new worker objects, so their stop flags start false and nothing
        /// carries over from the previous pass's objects.
        /// </summary>
        private void startingThreads()
        {
            objectEventThreadCollector = new EventThreadCollector();
            threadEventThreadCollector = new Thread(objectEventThreadCollector.startThreadEventCollector);
            threadEventThreadCollector.Start();

            objectSyslogSender = new SyslogSender();
            threadSyslogSender = new Thread(objectSyslogSender.startThreadSyslogSender);
            threadSyslogSender.Start();

            objectOneMinuteTimer = new OneMinuteTimer();
            threadOneMinuteTimer = new Thread(objectOneMinuteTimer.startConfigTimer);
            threadOneMinuteTimer.Start();
        }

        private void stoppingThreads()
        {
            // The timer thread waits for the full minute before it starts the timer
            threadOneMinuteTimer.Abort();
            // Join waits until the aborted thread has ended. Any exception from stopConfigTimer is
            // discarded, so the collector and sender are still stopped.
            threadOneMinuteTimer.Join();
            try
            {
                objectOneMinuteTimer.stopConfigTimer();
            }
            catch { }

            // Both flags are set before either join, so the two threads wind down together. Each
            // then gets up to 5 seconds before Abort.
            objectEventThreadCollector.StopThreadEventCollector = true;
            objectSyslogSender.StopThreadSyslogSender = true;
            if (!threadEventThreadCollector.Join(5000))
                threadEventThreadCollector.Abort();
            if (!threadSyslogSender.Join(5000))
                threadSyslogSender.Abort();
        }

        // Reads the settings written by the EventToSyslogControlApplication, missing values are created with defaults
        internal bool readProperiesFromRegistry()
        {
            // Any exception, such as a value that Convert or DateTime.Parse cannot read, ends in
            // the catch. The false result makes the supervisor wait about a minute and read again.
            try
            {
                RegistryOperation.testIfKeyExistsAndCreate(BASEKEYGROUP, "DalleTra");
                RegistryOperation.testIfKeyExistsAndCreate(BASEKEYCOMPANY, "EventToSyslog");

                // Uses the same names and defaults as loadSettings in the control application,
                // which writes these values. A default changed in one place must also change in
                // the other, or the two disagree about a missing value.
                AppProperties.SyslogReceiver = RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "SyslogReceiver", "127.0.0.1");
                AppProperties.SyslogProtocol = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "SyslogProtocol", 0));
                AppProperties.SyslogPort = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "SyslogPort", 514));
                AppProperties.SyslogRFC5424 = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "SyslogRFC5424", true));
                AppProperties.RFC5424OptionIgnorSSLErrors = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "RFC5424OptionIgnorSSLErrors", false));
                AppProperties.RFC5424OptionInUTC = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "RFC5424OptionInUTC", true));
                AppProperties.RFC5424OptionTimestampMS = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "RFC5424OptionTimestampMS", false));
                AppProperties.RFC5424OptionUnicode = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "RFC5424OptionUnicode", false));
                AppProperties.defaultFacility = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultFacility", 1));
                AppProperties.defaultInfoActive = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultInfoActive", true));
                AppProperties.defaultInfoSeverity = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultInfoSeverity", 6));
                AppProperties.defaultWarningActive = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultWarningActive", true));
                AppProperties.defaultWarningSeverity = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultWarningSeverity", 4));
                AppProperties.defaultErrorActive = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultErrorActive", true));
                AppProperties.defaultErrorSeverity = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultErrorSeverity", 3));
                AppProperties.defaultAuditSuccActive = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultAuditSuccActive", true));
                AppProperties.defaultAuditSuccSeverity = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultAuditSuccSeverity", 5));
                AppProperties.defaultAuditFailActive = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultAuditFailActive", true));
                AppProperties.defaultAuditFailSeverity = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultAuditFailSeverity", 4));
                // Unlike the control application, the service does not add the machine's other
                // logs; its slots come from the registry alone.
                for (int i = 0; i < AppProperties.EventLogs.Length; i++)
                {
                    AppProperties.EventLogs[i] = RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "EventLogs" + i, "");
                    AppProperties.EventLogsActive[i] = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "EventLogsActive" + i, false));
                }
                AppProperties.DateTimeLastChange = DateTime.Parse(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "DateTimeLastChange", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")));

                Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.ETSSModuleNames.EventToSyslogService,
                    "Succesfully read configuration of " + AppProperties.DateTimeLastChange.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                    ": syslog receiver " + AppProperties.SyslogReceiver + ":" + AppProperties.SyslogPort + ", protocol " + AppProperties.SyslogProtocol +
                    ", RFC 5424 " + AppProperties.SyslogRFC5424 + ".");
                // Returns true only after every value has been read and converted.
                return true;
            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Critical, Logging.ETSSModuleNames.EventToSyslogService, "Error reading configuration from registry: " + ex.Message);
                return false;
            }
        }
    }
}
