/*
 * Drives the periodic maintenance of the service with a System.Timers.Timer that fires every five
 * minutes, starting after the next full UTC minute. Each tick first checks whether it falls in the
 * local midnight window (00:00–00:04) or in the five-minute UTC window starting at
 * DBMDailyPurgeTime ("HH:MM"), and sets a flag for each. Unless AppProperties shows a run already
 * in progress, it resets the per-run log counters, reloads the configuration, checks for database
 * updates, then runs the midnight purges and the purge-time exports. Finally, a watchdog counts
 * ticks at run level 4 and forces run level 0 when a count reaches 10.
 */
using System;
using System.Timers;
using System.Data.SqlClient;
using System.Threading;


namespace DBMaintenance
{
    /// <summary>
    /// One instance owns the timer. startConfigTimer must run before stopConfigTimer, which uses
    /// the timer it creates.
    /// </summary>
    class Timer
    {

        /// <summary>
        /// Becomes true when startConfigTimer begins and false in stopConfigTimer.
        /// </summary>
        public Boolean isRunningThreadMinuteTimer = false;
        public Boolean StopThreadMinuteTimer = false;
        /// <summary>
        /// True only while a tick is running the jobs. The finally block in TimerEvent clears it.
        /// </summary>
        public Boolean jobExecutingMinuteTimer = false;
        /// <summary>
        /// Set by the window checks and cleared only after the job has run. A tick skipped because
        /// another run is active therefore keeps the flag, and a later tick picks it up.
        /// </summary>
        Boolean midnightJob = false;
        Boolean maintananceJob = false;

        private System.Timers.Timer configTimer;

        /// <summary>
        /// Blocks the calling thread for up to 60 seconds. For example, at UTC second 42 it sleeps
        /// 18 seconds, and at second 0 it sleeps a full 60. The first Elapsed event fires five
        /// minutes after Start.
        /// </summary>
        public void startConfigTimer()
        {
            isRunningThreadMinuteTimer = true;

            //wait until full minute
            int seconds = 60 - DateTime.UtcNow.Second;
            Thread.Sleep(seconds * 1000);

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.UpdateConfigTimer, "Update config timer thread started.");

            this.configTimer = new System.Timers.Timer();
            this.configTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimerEvent);
            this.configTimer.Interval = 300000; // 300000 = 5 minutes
            this.configTimer.Start();
               
        }

        public void stopConfigTimer()
        {
            this.isRunningThreadMinuteTimer = false;
            this.configTimer.Stop();
        }
        
        /// <summary>
        /// Elapsed handlers run on thread-pool threads. This one relies on
        /// AppProperties.DBMaintenanceStartProcessRunning to avoid running jobs twice at once.
        /// </summary>
        private void TimerEvent(object ob, ElapsedEventArgs e)
        {
            // The midnight window uses local time, while the purge window below uses UTC.
            if (DateTime.Now.Hour == 0)
            {
                if (DateTime.Now.Minute >= 0)
                {
                    if (DateTime.Now.Minute < 5)
                    {
                        midnightJob = true;
                    }
                }
            }

            // These stay 0 if parsing fails, which makes the fallback purge time 00:00 UTC.
            short maintenanceHour = 0;
            short maintenanceMinute = 0;
            char[] splitChar = { ':' };
            string[] strConfigValues;

            try
            {
                // For example, "02:30" gives hour 2 and minute 30. Text with no colon, or with
                // non-numeric parts, throws and lands in the warning below.
                strConfigValues = AppProperties.DBMDailyPurgeTime.Split(splitChar);
                maintenanceHour = Convert.ToInt16(strConfigValues[0]);
                maintenanceMinute = Convert.ToInt16(strConfigValues[1]);
            }
            catch { Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.DBMModuleNames.UpdateConfigTimer, "Wrong time format in DailyPurgeTime, using 00:00 (utc)."); }

            
            // In the configured hour, the window is the minutes from maintenanceMinute up to
            // maintenanceMinute + 4.
            if (DateTime.UtcNow.Hour == maintenanceHour)
            {
                if (DateTime.UtcNow.Minute >= maintenanceMinute)
                {
                    if (DateTime.UtcNow.Minute < (maintenanceMinute + 5))
                    {
                        maintananceJob = true;
                    }

                }
            }
            else if (DateTime.UtcNow.Hour == (maintenanceHour + 1) % 24)
            {
                // the 5 minutes after a purge time late in the hour run into the next hour
                if (DateTime.UtcNow.Minute < (maintenanceMinute + 5 - 60))
                {
                    // For example, a purge time of 23:58 also accepts ticks at 00:00–00:02 of the
                    // next hour. For minutes up to 55 the bound is zero or below, so nothing
                    // matches here.
                    maintananceJob = true;
                }
            }

            // If a run is already active, every job is skipped on this tick, including the
            // log-counter reset.
            if (AppProperties.DBMaintenanceStartProcessRunning == false)
            {
                this.jobExecutingMinuteTimer = true;
                AppProperties.timerProcessRunning = true;
                Common.UpdateDBMaintananceStatus("Working ...");

                AppProperties.DBMaintenanceStartProcessRunning = true;
                // Resetting here gives the next run fresh Logging limits of (level + 1) * 20 for
                // each sink.
                AppProperties.LogErrorCountToDBPerMinute = 0;
                AppProperties.LogErrorCountToEventLogPerMinute = 0;
                // The finally block clears the running flags even when a job throws. Without it,
                // every later tick would see a run in progress and skip all jobs.
                try
                {
                    DBMaintenance5MinutesJobs();

                    if (midnightJob)
                    {
                        DBMaintenanceMidnightJobs();
                        // Cleared only after the jobs returned. An exception leaves the flag set,
                        // so the jobs run again on the next tick.
                        midnightJob = false;
                    }

                    if (maintananceJob)
                    {
                        DBMaintenancePurgeTimeJobs();
                        maintananceJob = false;
                    }
                }
                finally
                {
                    this.jobExecutingMinuteTimer = false;
                    AppProperties.timerProcessRunning = false;
                    Common.UpdateDBMaintananceStatus("Waiting ...");
                    Common.UpdateDBMaintananceLastRun();
                    AppProperties.DBMaintenanceStartProcessRunning = false;
                }
            }

            //Watchdog things
            if ((AppProperties.WatchdogMaintenanceEvents1Count >= 10) || (AppProperties.WatchdogMaintenanceEvents2Count >= 10))
            {
                // The reset only happens at run level 4. Both counters are zeroed and run level 0
                // is requested, then the notice is shown.
                if (DBMaintenance.currentRunLevel == 4)
                {
                    AppProperties.WatchdogMaintenanceEvents1Count = 0;
                    AppProperties.WatchdogMaintenanceEvents2Count = 0;
                    DBMaintenance.requestedRunLevelDown(0);
                    ActionExecute.actionShowTextInQVP6("DBM Watchdog: Watchdog detected a hanging SQL connection, restarting event deletion threads again!");
                }
            }

            // Each tick at run level 4 adds one to the counter of each enabled purge mode, so ten
            // ticks without a reset elsewhere reach the limit checked above, about fifty minutes.
            if (DBMaintenance.currentRunLevel == 4)
            {
                if (AppProperties.DBMPurgeAccordingDBMConfig == true)
                {
                    AppProperties.WatchdogMaintenanceEvents1Count++;
                }

                if (AppProperties.DBMPurgeAccordingEventDeletionDate == true)
                {
                    AppProperties.WatchdogMaintenanceEvents2Count++;
                }
            }
        }

        /// <summary>
        /// Runs every cycle. A successful config read is written to the registry, and a failed read
        /// requests run level 0. The database update check runs in both cases.
        /// </summary>
        private void DBMaintenance5MinutesJobs()
        {

            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.UpdateConfigTimer, "DB Maintanance started (5 minutes cycle) ...");

            //read new config / restart required
            if (DBMConfig.readProperiesFromDB())
            {
                DBMConfig.writeProperiesToRegistry();
            }
            else
            {
                DBMaintenance.requestedRunLevelDown(0);
                Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.DBMModuleNames.UpdateConfigTimer, "Problem getting config updates from db, request now run level 0.");
            }

            SQLConnect.checkForDBUpdates();

            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.UpdateConfigTimer, "DB Maintanance finished (5 minutes cycle)!");
        }

        /// <summary>
        /// Runs each enabled export, daily, monthly and yearly in that order, with a half-second
        /// pause after each.
        /// </summary>
        private void DBMaintenancePurgeTimeJobs()
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.UpdateConfigTimer, "DB Maintanance started ...");

            if (AppProperties.DBMExportToTxtPastDay == true)
            {
                MaintenanceEventsExport.ExportLastDayRecords();
                Thread.Sleep(500); 
            }

            if (AppProperties.DBMExportToTxtPastMonth == true)
            {
                MaintenanceEventsExport.ExportLastMonthRecords();
                Thread.Sleep(500); 
            }

            if (AppProperties.DBMExportToTxtPastYear == true)
            {
                MaintenanceEventsExport.ExportLastYearRecords();
                Thread.Sleep(500); 
            }

            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.UpdateConfigTimer, "DB Maintanance finished!");
        }

        /// <summary>
        /// Runs the purges one after another with half-second pauses. The module-error and
        /// statistics purges catch their own database errors, so a failure in one of them does not
        /// stop the ones after it.
        /// </summary>
        private void DBMaintenanceMidnightJobs()
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.UpdateConfigTimer, "DB Statistical rollover ...");
            MaintenanceHosts.PurgeHostsEntriesOlderThen();
            Thread.Sleep(500); 

            MaintenanceQVP.PurgeQVPEntries();
            Thread.Sleep(500);

            MaintenanceModuleErrors.PurgeModuleErrorsEnties();
            Thread.Sleep(500);

            MaintenanceEventStatistics.PurgeOldEventStatisticsByMin();
            Thread.Sleep(500);

            MaintenanceEventStatistics.PurgeOldEventStatisticsByHour();
            Thread.Sleep(500);

            MaintenanceEventStatistics.PurgeOldEventStatisticsByDay();
            Thread.Sleep(500);

            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.UpdateConfigTimer, "DB Statistical rollover finished!");
        }
    }


}
