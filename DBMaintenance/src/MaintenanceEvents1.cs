/*
 * Runs a background loop that deletes old rows from the Events table per syslog level, each of the
 * eight levels with its own age limit in days from AppProperties. startMaintenanceEvents repeats
 * purge, delay adjustment and interruptible sleep until another thread sets stopMaintenanceEvents;
 * each purge opens one connection in myConnection, which executeEventDeletionCommand uses for
 * deletes of at most 1500 rows per level. The count deleted per cycle tunes the pause between
 * cycles from 15 to 960 seconds. A cycle skips purging while DBMProcessRunningEvents2 is set, and
 * sleeps are extended while it or timerProcessRunning is set.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data;


namespace DBMaintenance
{
    class MaintenanceEvents1
    {
        /// <summary>
        /// Seconds to pause between cycles and base unit for retry waits; starts at 15 and
        /// calculateNewDelayFactor keeps it among 15, 30, 60, ..., 960.
        /// </summary>
        private int eventDeletionDelayFactor = 15;
        /// <summary>
        /// True for the whole time startMaintenanceEvents runs, so other code can see whether the
        /// loop is active.
        /// </summary>
        public bool isRunningThreadMaintenanceEvents = false;
        /// <summary>
        /// Set from outside to stop; the loop, each level step and every sleep check it, so
        /// shutdown waits at most about half a second of sleeping plus any SQL command in progress.
        /// </summary>
        public bool stopMaintenanceEvents = false;
        /// <summary>
        /// Opened anew by each PurgeAccordingDBMConfig and used by executeEventDeletionCommand,
        /// which must only run while it is open; closed in that method's finally.
        /// </summary>
        private SqlConnection myConnection;
        /// <summary>
        /// Rows deleted in the current cycle, summed by executeEventDeletionCommand.
        /// </summary>
        private int eventDeletionSum;

        public void startMaintenanceEvents() 
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.MaintenanceEvents1, "Maintenance Events 1 started.");

            isRunningThreadMaintenanceEvents = true;

            AppProperties.DBMProcessRunningEvents1 = false;

            while (!stopMaintenanceEvents) 
            {

                // When DBMProcessRunningEvents2 is set, purging is skipped for this cycle rather
                // than delayed; the sleep that follows still runs.
                if (AppProperties.DBMPurgeAccordingDBMConfig && !stopMaintenanceEvents && !AppProperties.DBMProcessRunningEvents2)
                {
                    PurgeAccordingDBMConfig();
                }

                // Cleaning up
                calculateNewDelayFactor();
                // Reset only after calculateNewDelayFactor has read the count, so the next cycle
                // starts from zero.
                eventDeletionSum = 0;

                // Waiting ... but Interruptable
                threadSleepInterruptable(eventDeletionDelayFactor);

            }

            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.MaintenanceEvents1,"Maintenance Events 1 finished.");

            // Both flags are cleared on exit so a stopped loop is not reported as busy.
            isRunningThreadMaintenanceEvents = false;
            AppProperties.DBMProcessRunningEvents1 = false;
        }

        /// <summary>
        /// For each level 0 (Emergency) through 7 (Debug) deletes up to 1500 events older than that
        /// level's configured days, pausing one interruptible second between levels, and skips the
        /// remaining levels once stopMaintenanceEvents is set. The cutoff is UTC now minus N days;
        /// with 30 for Warning, level-4 events stamped before that point go. Failed deletes are
        /// retried in PurgeAccordingDBMConfigSub; any other exception, such as failing to open the
        /// connection, is logged and skips the watchdog reset.
        /// </summary>
        private void PurgeAccordingDBMConfig()
        {

            DateTime dtStart = DateTime.UtcNow;
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEvents1, "Start purging events according event-level and event-date/time.");

            try
            {

                myConnection = new SqlConnection(AppProperties.ConnectionString);
                myConnection.Open();

                // Emergency events
                if (!stopMaintenanceEvents)
                {
                    // TOP (1500) in the subquery caps each statement at 1500 rows, so one cycle
                    // deletes at most 12000 events and a large backlog is worked off over several
                    // cycles.
                    string sqlDeleteString = "DELETE Events WHERE EventID in (SELECT TOP (1500) EventID FROM Events WHERE (EventLevel = '0') and (EventDateTime < @sDate))";

                    DateTime dt = DateTime.UtcNow;
                    PurgeAccordingDBMConfigSub(sqlDeleteString,dt.Subtract(new TimeSpan(AppProperties.DBMPurgeEventsEmergOlderThan, 0, 0, 0)));
                    
                    // Waiting ... but Interruptable
                    threadSleepInterruptable(1);
                }

                // Alert events
                if (!stopMaintenanceEvents)
                {
                    string sqlDeleteString = "DELETE Events WHERE EventID in (SELECT TOP (1500) EventID FROM Events WHERE (EventLevel = '1') and (EventDateTime < @sDate))";
                    
                    DateTime dt = DateTime.UtcNow;
                    PurgeAccordingDBMConfigSub(sqlDeleteString,dt.Subtract(new TimeSpan(AppProperties.DBMPurgeEventsAlertOlderThan, 0, 0, 0)));
                    
                    // Waiting ... but Interruptable
                    threadSleepInterruptable(1);
                }

                // Critical events
                if (!stopMaintenanceEvents)
                {
                    string sqlDeleteString = "DELETE Events WHERE EventID in (SELECT TOP (1500) EventID FROM Events WHERE (EventLevel = '2') and (EventDateTime < @sDate))";

                    DateTime dt = DateTime.UtcNow;
                    PurgeAccordingDBMConfigSub(sqlDeleteString,dt.Subtract(new TimeSpan(AppProperties.DBMPurgeEventsCriticalOlderThan, 0, 0, 0)));
                    
                    // Waiting ... but Interruptable
                    threadSleepInterruptable(1);
                }

                // Error events
                if (!stopMaintenanceEvents)
                {
                    string sqlDeleteString = "DELETE Events WHERE EventID in (SELECT TOP (1500) EventID FROM Events WHERE (EventLevel = '3') and (EventDateTime < @sDate))";

                    DateTime dt = DateTime.UtcNow;
                    PurgeAccordingDBMConfigSub(sqlDeleteString,dt.Subtract(new TimeSpan(AppProperties.DBMPurgeEventsErrorOlderThan, 0, 0, 0)));
                    
                    // Waiting ... but Interruptable
                    threadSleepInterruptable(1);
                }

                // Warning events
                if (!stopMaintenanceEvents)
                {
                    string sqlDeleteString = "DELETE Events WHERE EventID in (SELECT TOP (1500) EventID FROM Events WHERE (EventLevel = '4') and (EventDateTime < @sDate))";

                    DateTime dt = DateTime.UtcNow;
                    PurgeAccordingDBMConfigSub(sqlDeleteString,dt.Subtract(new TimeSpan(AppProperties.DBMPurgeEventsWarningOlderThan, 0, 0, 0)));
                    
                    // Waiting ... but Interruptable
                    threadSleepInterruptable(1);
                }

                // Notice events
                if (!stopMaintenanceEvents)
                {
                    string sqlDeleteString = "DELETE Events WHERE EventID in (SELECT TOP (1500) EventID FROM Events WHERE (EventLevel = '5') and (EventDateTime < @sDate))";

                    DateTime dt = DateTime.UtcNow;
                    PurgeAccordingDBMConfigSub(sqlDeleteString,dt.Subtract(new TimeSpan(AppProperties.DBMPurgeEventsNoticeOlderThan, 0, 0, 0)));
                    
                    // Waiting ... but Interruptable
                    threadSleepInterruptable(1);
                }

                // Info events
                if (!stopMaintenanceEvents)
                {
                    string sqlDeleteString = "DELETE Events WHERE EventID in (SELECT TOP (1500) EventID FROM Events WHERE (EventLevel = '6') and (EventDateTime < @sDate))";

                    DateTime dt = DateTime.UtcNow;
                    PurgeAccordingDBMConfigSub(sqlDeleteString,dt.Subtract(new TimeSpan(AppProperties.DBMPurgeEventsInfoOlderThan, 0, 0, 0)));
                    
                    // Waiting ... but Interruptable
                    threadSleepInterruptable(1);
                }

                // Debug events
                if (!stopMaintenanceEvents)
                {
                    string sqlDeleteString = "DELETE Events WHERE EventID in (SELECT TOP (1500) EventID FROM Events WHERE (EventLevel = '7') and (EventDateTime < @sDate))";

                    DateTime dt = DateTime.UtcNow;
                    PurgeAccordingDBMConfigSub(sqlDeleteString,dt.Subtract(new TimeSpan(AppProperties.DBMPurgeEventsDebugOlderThan, 0, 0, 0)));
                }

                // Reached only when no exception escaped, including when stopping skipped later
                // levels.
                AppProperties.WatchdogMaintenanceEvents1Count = 0;

            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEvents1, "Error deleting events according event-level and event-date/time. "+e.Message);
            } finally {
                // The connection is closed even after an exception; it is null only if no purge
                // has ever created it.
                if (myConnection != null)
                    myConnection.Close();
            }

            DateTime dtEnd = DateTime.UtcNow;

            TimeSpan ts = dtEnd.Subtract(dtStart);
            // Subtracts the seven one-second pauses between the eight levels so the logged time
            // roughly reflects time in SQL; e.g. 9.2 s elapsed is logged as 2.200.
            double tsTotal = ts.TotalSeconds-7.0;

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEvents1, "Finished purging events according event-level and event-date/time in " + tsTotal.ToString("#.000") + " sec. Delay factor is " + eventDeletionDelayFactor.ToString() + " sec., " + eventDeletionSum + " events deleted with 8 deletion queries.");
            

        }

        /// <summary>
        /// Runs one level's delete up to five times, waiting eventDeletionDelayFactor, then twice,
        /// four and eight times that between attempts; at factor 15 the waits are 15, 30, 60 and
        /// 120 seconds. After the fifth failure it only logs, and the level is tried again next
        /// cycle.
        /// </summary>
        private void PurgeAccordingDBMConfigSub(String deleteString, DateTime dt)
        {

            if (!executeEventDeletionCommand(deleteString, dt))
            {

                Logging.logMessage(Logging.SyslogSeverityTypes.Info,Logging.DBMModuleNames.MaintenanceEvents1,"Failed to delete events from DB, 1st time - will retry again!");

                // Waiting ...
                threadSleepInterruptable(eventDeletionDelayFactor);

                if (!executeEventDeletionCommand(deleteString, dt))
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Notice, Logging.DBMModuleNames.MaintenanceEvents1, "Failed to delete events from DB, 2nd time - will retry again!");

                    // Waiting ...
                    threadSleepInterruptable(eventDeletionDelayFactor*2);
                    
                    if (!executeEventDeletionCommand(deleteString, dt))
                    {
                        Logging.logMessage(Logging.SyslogSeverityTypes.Notice, Logging.DBMModuleNames.MaintenanceEvents1, "Failed delete events from DB, 3rd time - will retry again!");

                        // Waiting ...
                        threadSleepInterruptable(eventDeletionDelayFactor * 4);

                        if (!executeEventDeletionCommand(deleteString, dt))
                        {
                            Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.DBMModuleNames.MaintenanceEvents1, "Failed delete events from DB, 4th time - will retry again!");

                            // Waiting ...
                            threadSleepInterruptable(eventDeletionDelayFactor * 8);

                            if (!executeEventDeletionCommand(deleteString, dt))
                            {
                                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEvents1, "Failed to delete events from DB, 5th time - giving up! Will retry.");
                            }
                        }
                    }
                }
            }
        }

        private bool executeEventDeletionCommand(String deleteString, DateTime dt)
        {
            AppProperties.DBMProcessRunningEvents1 = true;

            try
            {
                SqlCommand sc = new SqlCommand(deleteString, myConnection);
                sc.Parameters.Add("@sDate", SqlDbType.DateTime).Value = dt;
                sc.CommandTimeout = 300;
                int deleteCount = sc.ExecuteNonQuery();

                eventDeletionSum = eventDeletionSum + deleteCount;

                AppProperties.DBMProcessRunningEvents1 = false;
                
                // Success
                return true;
                
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEvents1,"Error in deleting events. Perhaps your database is too slow. "+e.ToString());
            }

            // Failed
            AppProperties.DBMProcessRunningEvents1 = false;
            return false;

        }

        /// <summary>
        /// Under 500 rows deleted doubles the pause while it is below 960, 1000 or more halves it
        /// while above 15, and 500 to 999 leaves it; e.g. 200 rows at 60 s gives 120 s, 3000 rows
        /// at 60 s gives 30 s.
        /// </summary>
        private void calculateNewDelayFactor()
        {
            if (eventDeletionSum < 500 && eventDeletionDelayFactor < 960)
            {
                eventDeletionDelayFactor *= 2;
            }

            if (eventDeletionSum >= 1000 && eventDeletionDelayFactor > 15)
            {
                eventDeletionDelayFactor = eventDeletionDelayFactor / 2;
            }
        }

        /// <summary>
        /// Sleeps sec seconds in half-second steps, so 15 becomes 30 steps of 500 ms, returning
        /// early once stopMaintenanceEvents is set. It then keeps waiting in 250 ms steps while
        /// timerProcessRunning or DBMProcessRunningEvents2 is set, so the total can exceed sec.
        /// </summary>
        private void threadSleepInterruptable(int sec)
        {
            // This has been added, in case we had to wait for some other module to deal with the DB ...
            // Idea: we sleep in steps of 0.5 seconds for maximum sec seconds, but we quit right away if 
            // we have been asked to shut down

            sec *= 2;
            for (int i = 0; i < sec; i++)
            {
                Thread.Sleep(500);
                if (stopMaintenanceEvents)
                {
                    return;
                }
            }

            // If we might need to wait even longer ...
            while (AppProperties.timerProcessRunning || AppProperties.DBMProcessRunningEvents2)
            {
                Thread.Sleep(250);
                if (stopMaintenanceEvents)
                {
                    return;
                }
            }
        }

    }
}
