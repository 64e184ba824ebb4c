/*
 * Runs a background loop that deletes rows from the Events table whose EventDeletionDate has
 * passed, at most 500 rows per query, and adjusts how long it sleeps between passes from how many
 * rows the last pass removed. startMaintenanceEvents is the thread body; each pass calls
 * PurgeAccordingEventDeletionDate, which opens the shared connection field and hands the delete to
 * executeEventDeletionCommand, retrying up to five times with growing waits. Other work is
 * coordinated only through AppProperties flags: DBMProcessRunningEvents2 is raised while a delete
 * runs, and a pass is skipped or a sleep stretched while DBMProcessRunningEvents1 or
 * timerProcessRunning is set. Setting stopMaintenanceEvents ends the loop; every sleep polls it.
 */
using System;
using System.ServiceProcess;
using System.Data;
using System.Data.SqlClient;
using System.Threading;


namespace DBMaintenance
{
    class MaintenanceEvents2
    {
        /// <summary>
        /// True from the moment the loop starts until it has exited, so another thread can see
        /// whether this worker is still alive.
        /// </summary>
        public bool isRunningThreadMaintenanceEvents;
        /// <summary>
        /// Set from another thread to end the loop; the loop condition and each step of
        /// threadSleepInterruptable poll it, so a stop takes effect after the current delete query,
        /// not in the middle of it.
        /// </summary>
        public bool stopMaintenanceEvents;
        /// <summary>
        /// Shared between PurgeAccordingEventDeletionDate, which creates and opens it, and
        /// executeEventDeletionCommand, which runs its command on it; the latter therefore only
        /// works while a purge pass holds it open.
        /// </summary>
        private SqlConnection myConnection;
        

        /// <summary>
        /// Seconds to sleep between passes, changed only by calculateNewDelayFactor. It is always
        /// 15 times a power of two, so it moves through 15, 30, 60, 120, 240, 480, 960 and never
        /// leaves that range.
        /// </summary>
        private int eventDeletionDelayFactor = 15; //reasonable time, minimum sleep is 15 sec.
        /// <summary>
        /// Rows deleted during the current pass. Only one attempt per pass can succeed, so with TOP
        /// (500) it is at most 500; it is read by calculateNewDelayFactor and then reset.
        /// </summary>
        private int eventDeletionSum;

        // public function in this class with an endless loop, this is the thread

        public void startMaintenanceEvents()
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.MaintenanceEvents2, 
                               "Maintenance Events 2 started.");
            
            
            isRunningThreadMaintenanceEvents = true;
            AppProperties.DBMProcessRunningEvents2 = false;
            // Initial 5 s wait before the first purge pass.
            Thread.Sleep(5000);

            while (!stopMaintenanceEvents)
            {
                // A pass runs only when purging by deletion date is enabled, no stop is requested
                // and the other events process is not currently deleting.
                if (AppProperties.DBMPurgeAccordingEventDeletionDate && !stopMaintenanceEvents 
                    && !AppProperties.DBMProcessRunningEvents1
                    )
                {
                    PurgeAccordingEventDeletionDate(); 
                }

                // The new delay must be computed from this pass's count before the count is
                // cleared on the next line; otherwise every pass would look empty and the delay
                // would only grow.
                calculateNewDelayFactor();
                eventDeletionSum = 0;
                // Returns early when a stop is requested, and afterwards waits out any running
                // timer or Events1 process before the next pass.
                threadSleepInterruptable(eventDeletionDelayFactor);
            }

            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.MaintenanceEvents2,
                               "Maintenance Events 2 finished.");

            isRunningThreadMaintenanceEvents = false;
            // Clears the flag in case the loop ended while it was still raised.
            AppProperties.DBMProcessRunningEvents2 = false;
        }


        // delete events whose event-deletion-date has passed

        private void PurgeAccordingEventDeletionDate()
        {
            // Start time for the duration written to the debug log at the end of the pass.
            DateTime start = DateTime.UtcNow;
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEvents2, 
                                "Start purging events according tag event-deletion-date.");


            try
            {
                // A new connection is put into the field on each pass and closed in the finally
                // block, so no connection stays open between passes.
                myConnection = new SqlConnection(AppProperties.ConnectionString);
                // TOP (500) limits one query to 500 rows, keeping each delete short; older rows
                // are removed over later passes.
                string DbCommand = "DELETE Events WHERE EventID in (SELECT TOP (500) EventID FROM Events WHERE (EventDeletionDate < @sDate))";

                // The connection must be open before executeEventDeletionCommand is called, since
                // that method does not open it.
                myConnection.Open();
                
                
                // try up to 5 times, sleeping between 
                if (!executeEventDeletionCommand(DbCommand, DateTime.UtcNow))
                {
                    // Retries wait 1, 2, 4 and 8 times the delay factor; at a factor of 15 that is
                    // 15, 30, 60 and 120 s. Each attempt passes a fresh UtcNow as the cutoff.
                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.MaintenanceEvents2,
                                        "Failed to delete events from DB, 1st time - will retry again!");
                    threadSleepInterruptable(eventDeletionDelayFactor);
                    if (!executeEventDeletionCommand(DbCommand, DateTime.UtcNow))
                    {
                        Logging.logMessage(Logging.SyslogSeverityTypes.Notice, Logging.DBMModuleNames.MaintenanceEvents2,
                                            "Failed to delete events from DB, 2nd time - will retry again!");
                        threadSleepInterruptable(eventDeletionDelayFactor * 2);
                        if (!executeEventDeletionCommand(DbCommand, DateTime.UtcNow))
                        {
                            Logging.logMessage(Logging.SyslogSeverityTypes.Notice, Logging.DBMModuleNames.MaintenanceEvents2,
                                                "Failed delete events from DB, 3rd time - will retry again!");
                            threadSleepInterruptable(eventDeletionDelayFactor * 4);
                            if (!executeEventDeletionCommand(DbCommand, DateTime.UtcNow))
                            {
                                Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.DBMModuleNames.MaintenanceEvents2,
                                                    "Failed delete events from DB, 4th time - will retry again!");
                                threadSleepInterruptable(eventDeletionDelayFactor * 8);
                                if (!executeEventDeletionCommand(DbCommand, DateTime.UtcNow))
                                {
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEvents2,
                                                "Failed to delete events from DB, 5th time - giving up! Will retry.");
                                }
                            }
                        }
                    }

                }

                // Reached whenever the attempts finish without an exception, even if all five
                // failed, because executeEventDeletionCommand catches its own errors; only a
                // failure such as opening the connection skips this reset.
                AppProperties.WatchdogMaintenanceEvents2Count = 0;


            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEvents2, 
                                    "Error purging events according tag event-deletion-date. " + ex.Message);
            }
            finally
            {
                // close connection
                if (myConnection != null)
                    myConnection.Close(); 
            }


            // Includes any retry sleeps, not only query time.
            TimeSpan duration = DateTime.UtcNow.Subtract(start);

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEvents2, 
                                "Finished purging events according tag event-deletion-date in " + duration.TotalSeconds.ToString("#.000")
                                + " sec. Delay factor is " + eventDeletionDelayFactor + " sec, " + eventDeletionSum + " events deleted with one deletion query.");
        }


        private bool executeEventDeletionCommand(string deleteString, DateTime dt)
        {

            AppProperties.DBMProcessRunningEvents2 = true;
            try
            {
                SqlCommand Command;

                Command = new SqlCommand(deleteString, myConnection);
                Command.Parameters.Add("@sDate", SqlDbType.DateTime).Value = dt;
                // 300 s allows a slow database to finish a 500-row delete before the attempt
                // counts as failed.
                Command.CommandTimeout = 300; //5min
                int returnvalue;
                returnvalue = Command.ExecuteNonQuery();

                eventDeletionSum = eventDeletionSum + returnvalue;
                
                AppProperties.DBMProcessRunningEvents2 = false;
                return true;
            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEvents2,
                                       "Error in deleting events. Perhaps your database is too slow. " + ex.ToString());

            }
            AppProperties.DBMProcessRunningEvents2 = false;            
            return false;
        }





        /// <summary>
        /// Fewer than 250 rows in the last pass doubles the sleep, 400 or more halves it, and 250
        /// to 399 leaves it unchanged. Example: a pass deleting 500 rows at 60 s gives 30 s; a pass
        /// deleting 0 rows at 480 s gives 960 s.
        /// </summary>
        private void calculateNewDelayFactor()
        {
            // calc new delayFactor 
            if (eventDeletionSum < 250)
            {
                // 960 is not below 960, so doubling stops at 960 s.
                if (eventDeletionDelayFactor < 1000 - 40) //not too long
                {
                    eventDeletionDelayFactor = eventDeletionDelayFactor * 2;
                }
            }

            if (eventDeletionSum >= 400)
            {
                // 15 is not above 15, so halving stops at the starting value of 15 s.
                if (eventDeletionDelayFactor > 15) // minimum sleep
                {
                    eventDeletionDelayFactor = eventDeletionDelayFactor / 2;

                }
            }
        }






        /// <summary>
        /// Sleeps sec seconds in 500 ms steps, returning as soon as a stop is requested; a zero or
        /// negative sec skips this part. It then keeps waiting in 250 ms steps while the timer
        /// process or the Events1 process is running, so the caller never resumes while one of them
        /// is active.
        /// </summary>
        private void threadSleepInterruptable(int sec)
        {

            for (int i = 0; i < sec * 2; i++) //2 * 500ms = 1 sec
            {
                Thread.Sleep(500);
                if (stopMaintenanceEvents)
                    return;
            }

            // never have running window for other threads (escespacially for ImportExportWindowsEventLogs Event 2 processes)
            // never sleep (even not much time) when other process is running
            while (AppProperties.timerProcessRunning || AppProperties.DBMProcessRunningEvents1)
            {
                Thread.Sleep(250);
                if (stopMaintenanceEvents)
                    return;

            }

        }
    }
}
