/*
 * Runs a once-a-minute housekeeping job for the service. startTimerEventStatisticTimer resets the
 * shared counters and host table in AppProperties, sleeps until just past the next full minute,
 * then starts a repeating 60-second System.Timers.Timer whose Elapsed handler does the work. Each
 * tick logs buffer and flag status and checks the database-error and watchdog counters against
 * thresholds that lower TM's run level. It also lifts one-minute sender blocks, refreshes
 * configuration on fixed minutes of the hour, and writes per-host and per-minute event counts to
 * SQL Server. On the full hour the last hour's minute rows are summed into an hourly row; at local
 * midnight the hourly rows are summed into a daily row and all host counters in the Hosts table
 * are zeroed. stopTimerEventStatisticTimer waits briefly for a running tick and must follow a
 * start that got as far as creating the timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

namespace TMService
{
    /// <summary>
    /// An instance holds the timer and three status flags, while the statistics live in static
    /// AppProperties fields. For that reason host registration and the midnight host reset are
    /// static and need no instance.
    /// </summary>
    class TimerOneMinute
    {
        /// <summary>
        /// Set true as soon as start begins, before the initial sleep, and set back to false in
        /// stopTimerEventStatisticTimer.
        /// </summary>
        public Boolean isRunningThreadOneMinuteTimer = false;
        public Boolean StopThreadOneMinuteTimer = false;
        /// <summary>
        /// True while a tick handler runs, and polled by stopTimerEventStatisticTimer. It is a
        /// plain field rather than a lock, and it is cleared only when the handler reaches its last
        /// line.
        /// </summary>
        public Boolean jobExecutingOneMinuteTimer = false;

        /// <summary>
        /// Created only after the start-up sleep and preparation finish without an exception; until
        /// then it is null.
        /// </summary>
        private System.Timers.Timer eventStatisticTimer;

        /// <summary>
        /// Blocks the calling thread for up to about a minute before the timer exists. Any
        /// exception during preparation or timer setup is logged and requests run level 0.
        /// </summary>
        public void startTimerEventStatisticTimer()
        {
            isRunningThreadOneMinuteTimer = true;

            try
            {
                // Cleared here so errors counted before start cannot push the first tick's
                // rescue-mode check over its threshold.
                AppProperties.ErrorCountStoringEventsInDB = 0;
                // Both blocks must be ready before the first tick, because the handler reads
                // TMHostsObjectIndex and the per-minute counters without null checks.
                prepareDeleteEventStatisticBlock();
                prepareDeleteHostStatisticBlock();

                //Time til next full minute
                int timeTillNextMinute = 60 - DateTime.UtcNow.Second + 2;
                // The sleep is 60 minus the current UTC second plus 2. At second 45 it is 17 s; at
                // second 0 it is 62 s. The timer therefore starts about two seconds after a full
                // minute, and each tick lands about two seconds into a minute, so the
                // UtcNow.Minute checks in the handler see the minute that has just begun.
                Thread.Sleep(timeTillNextMinute * 1000);

                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.minuteTimerThread, "Event statistic timer thread started at " + DateTime.UtcNow.ToLongTimeString());
                eventStatisticTimer = new System.Timers.Timer();
                eventStatisticTimer.Elapsed += new ElapsedEventHandler(TimerEventReceiverProcedure);
                // AutoReset keeps its default of true, so Elapsed repeats every 60 s on a
                // thread-pool thread until Stop is called.
                eventStatisticTimer.Interval = 60000;   // every 60 seconds (1 minute)
                eventStatisticTimer.Start();
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.minuteTimerThread, "Error in startTimerEventReceiverMessageCount: " + e.Message);
                // A failure here requests run level 0 rather than leaving the service running
                // without the statistics timer.
                TM.requestedRunLevelDown(0);
            }
        }


        /// <summary>
        /// Polls jobExecutingOneMinuteTimer up to 20 times at 100 ms intervals, so it waits at most
        /// about two seconds for a running tick. After that it stops and disposes the timer whether
        /// or not the tick has finished.
        /// </summary>
        public void stopTimerEventStatisticTimer()
        {
            for (short i = 0; i < 20; i++)
            {
                if (!jobExecutingOneMinuteTimer)
                {
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }

            this.isRunningThreadOneMinuteTimer = false;
            // eventStatisticTimer must already exist, which holds only once start got past its
            // initial sleep.
            this.eventStatisticTimer.Stop();
            this.eventStatisticTimer.Dispose();
        }


        /// <summary>
        /// Registers a host in the next free slot. The index is the current Count of
        /// TMHostsObjectIndex, so slots stay contiguous from 0, which writeHostStatistics relies on
        /// when it walks indices 0 to Count - 1. For example, with localhost and two hosts
        /// registered, Count is 3, so the new host gets index 3. The index must stay below the
        /// 512-slot array allocated in prepareDeleteHostStatisticBlock.
        /// </summary>
        public static void createNewHostEntryInStatisticBlock(string HostName)
        {
            int hostIndex = AppProperties.TMHostsObjectIndex.Count;
            AppProperties.TMHostsObjectIndex.Add(hostIndex, HostName);

            AppProperties.TMHostsObject[hostIndex] = new DefinitionHostsStatisticObject.TMHostsStatisticObject();
            AppProperties.TMHostsObject[hostIndex].HostName = HostName;
            // All three names start as the given name and HostIP starts at 0, so the entry is
            // usable even if the DNS lookups below throw; the empty catch leaves these values in
            // place.
            AppProperties.TMHostsObject[hostIndex].DNSName = HostName;
            AppProperties.TMHostsObject[hostIndex].MyName = HostName;
            AppProperties.TMHostsObject[hostIndex].HostIP = 0;
            try
            {
                // Resolves the name twice: the first result replaces DNSName with the resolved
                // host name, and the second supplies the address list.
                AppProperties.TMHostsObject[hostIndex].DNSName = Dns.GetHostEntry(HostName).HostName;
                IPHostEntry IPHost = Dns.GetHostEntry(HostName);
                foreach (IPAddress addr in IPHost.AddressList)
                {
                    // Takes the first address that is not IPv6 and converts it to a number with
                    // Common.IPStringToLong. If only IPv6 addresses come back, HostIP stays 0.
                    if (addr.AddressFamily != AddressFamily.InterNetworkV6)
                    {
                        AppProperties.TMHostsObject[hostIndex].HostIP = Common.IPStringToLong(addr.ToString());
                        break;
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Rebuilds the host table from scratch: a fixed array of 512 statistic objects plus a
        /// SortedList mapping each index to its host name, with localhost seeded at index 0. Any
        /// exception is logged but not rethrown, so start carries on.
        /// </summary>
        private void prepareDeleteHostStatisticBlock()
        {
            try
            {
                AppProperties.TMHostsObject = new DefinitionHostsStatisticObject.TMHostsStatisticObject[512];
                AppProperties.TMHostsObjectIndex = new SortedList();

                AppProperties.TMHostsObjectIndex.Add(0, "localhost");
                AppProperties.TMHostsObject[0] = new DefinitionHostsStatisticObject.TMHostsStatisticObject();
                AppProperties.TMHostsObject[0].HostName = "localhost";
                AppProperties.TMHostsObject[0].DNSName = "localhost";
                AppProperties.TMHostsObject[0].MyName = "localhost";
                AppProperties.TMHostsObject[0].HostIP = 2130706433;     //"127.0.0.1";

                // Set to 1 to match the single seeded localhost entry.
                AppProperties.hostCount = 1;
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.minuteTimerThread, "Error in prepare Delete Host Statistic Block: " + e.ToString());
            }
        }


        /// <summary>
        /// Zeroes every per-minute counter in TMStatictics. It runs at start and after each
        /// successful per-minute insert. After a failed insert it is skipped, so those counts stay
        /// and are added into the next minute's row.
        /// </summary>
        private void prepareDeleteEventStatisticBlock()
        {
            AppProperties.TMStatictics.TMEventsReceivedLastMin = 0;
            AppProperties.TMStatictics.TMEventsStoredLastMin = 0;
            AppProperties.TMStatictics.TMDebugEventsReceivedLastMin = 0;
            AppProperties.TMStatictics.TMInfoEventsReceivedLastMin = 0;
            AppProperties.TMStatictics.TMNoticeEventsReceivedLastMin = 0;
            AppProperties.TMStatictics.TMWarningEventsReceivedLastMin = 0;
            AppProperties.TMStatictics.TMErrorEventsReceivedLastMin = 0;
            AppProperties.TMStatictics.TMCriticalEventsReceivedLastMin = 0;
            AppProperties.TMStatictics.TMAlertEventsReceivedLastMin = 0;
            AppProperties.TMStatictics.TMEmergEventsReceivedLastMin = 0;
        }


        /// <summary>
        /// Elapsed handler that does one tick's work in a fixed order: status log, threshold
        /// checks, block release, configuration refreshes, statistics writes, hourly and daily
        /// roll-ups, and finally the watchdog.
        /// </summary>
        void TimerEventReceiverProcedure(object sender, ElapsedEventArgs e)
        {
            // Set first so stopTimerEventStatisticTimer sees the tick as running during every step
            // below.
            jobExecutingOneMinuteTimer = true;

            // Takes a snapshot of queue sizes and flags before this tick changes any counter or
            // flag.
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.minuteTimerThread, "\nStatisticals and Flag Status: \n"
                                                                                                        + "\nEvents in EventBuffer: " + AppProperties.EventBuffer.Count
                                                                                                        + "\nHosts Entries in TMHostsObjectIndex: " + AppProperties.TMHostsObjectIndex.Count
                                                                                                        + "\nErrors Messages in ErrorBuffer: " + AppProperties.ErrorBuffer.Count
                                                                                                        + "\nAction events before filter process in EventBufferForActionFilter: " + AppProperties.EventBufferForActionFilter.Count
                                                                                                        + "\n"
                                                                                                        + "\nFlag AppProperties.eventRescueMode: " + AppProperties.eventRescueMode
                                                                                                        + "\nFlag AppProperties.SaveEventsToDBSQLConnectionSatus: " + AppProperties.SaveEventsToDBSQLConnectionSatus
                                                                                                        + "\nFlag AppProperties.ErrorCountStoringEventsInDB: " + AppProperties.ErrorCountStoringEventsInDB
                                                                                                        + "\nFlag TM.currentRunLevel: " + TM.currentRunLevel
                                                                                                        );

            // Zeroed at every tick so these two counters only ever hold one minute's worth.
            AppProperties.LogErrorCountToDBPerMinute = 0;
            AppProperties.LogErrorCountToEventLogPerMinute = 0;

            // if more then x new Event process errors in last minute then go to runlevel 0 and start event process to rescue mode
            if (AppProperties.ErrorCountStoringEventsInDB > 6)
            {
                // The error count covers everything since the previous check, including failed
                // statistic writes from the previous tick, because it is reset just below before
                // this tick's writers run. For example, 7 failures exceed 6, so the connection
                // status is marked false, run level 0 is requested and rescue mode is set. Six
                // failures do nothing.
                AppProperties.SaveEventsToDBSQLConnectionSatus = false;
                TM.requestedRunLevelDown(0);
                AppProperties.eventRescueMode = true;
            }
            // Reset at every tick whether or not the threshold was crossed, so the limit applies
            // per minute.
            AppProperties.ErrorCountStoringEventsInDB = 0;


            //////////////////////////////////////////////////////////
            // Update Timer for RTV-Send-Throtelling
            for (int i = 0; i <= 15; i++)
            {
                // Walks the 16 RTV config blocks, indices 0 through 15, and skips any timer
                // holding -1. For other values the code subtracts one and then caps anything above
                // 1 at 1. So 5 becomes 1, 1 becomes 0, and 0 becomes -1, which is skipped from
                // then on.
                if (AppProperties.RTVConfigBlock[i].RTVTimer != -1)
                {
                    AppProperties.RTVConfigBlock[i].RTVTimer -= 1;
                    if (AppProperties.RTVConfigBlock[i].RTVTimer > 1)
                    {
                        AppProperties.RTVConfigBlock[i].RTVTimer = 1;
                    }
                }
            }
            // A one-minute RTV block is always lifted at the next tick.
            if (AppProperties.BlockRTVMessagesOneMinute == true)
            {
                AppProperties.BlockRTVMessagesOneMinute = false;
                Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TMModuleNames.minuteTimerThread, "RTV sender thread (event queue) active again.");
            }
            if (AppProperties.BlockActionMessagesOneMinute == true)
            {
                // The action-filter block is lifted only once the action-filter buffer has dropped
                // below bufferSizeM. Otherwise it stays set and is checked again next minute.
                if (AppProperties.EventBufferForActionFilter.Count < AppProperties.bufferSizeM)
                {
                    AppProperties.BlockActionMessagesOneMinute = false;
                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TMModuleNames.minuteTimerThread, "Action filter thread (event queue) active again.");
                }
            }

            // Filter Update Neede prüfen
            FilterThreads.checkFilterUpdateNeededAndStart();


            // Update event process related tables
            ProcessEventsClass.updateEventProcessRelatedTables();


            // Update Action Timers
            if (DateTime.UtcNow.Minute == 4 || DateTime.UtcNow.Minute == 19 || DateTime.UtcNow.Minute == 34 || DateTime.UtcNow.Minute == 49)
            {
                // Runs on UTC minutes 4, 19, 34 and 49, once each quarter hour, one minute before
                // the configuration refresh below.
                Action.updateActionRelatedTables();
            }

            // Update Core-Timer Settings
            Core.checkModuleInfoCore();

            // Update TMConfig and TM-Timer-RTV-Config block
            if (DateTime.UtcNow.Minute == 5 || DateTime.UtcNow.Minute == 20 || DateTime.UtcNow.Minute == 35 || DateTime.UtcNow.Minute == 50)
            {
                // Runs on UTC minutes 5, 20, 35 and 50. Core.checkModulInfoCore here is a
                // different name from the Core.checkModuleInfoCore called every minute just above.
                Common.UpdateTMConfigTMRTVConfigSessionPW();
                Common.GetModulInfoForTM();
                Core.checkModulInfoCore();
            }

            // Write statistics of processed events into db
            writeHostStatistics();
            // The minute row is written before the hourly roll-up below, so the minute that just
            // ended is included in that hour's sums.
            writeEventStatisticsByMin();

            // Delete old and generate by-hour und by-day event statistics
            if (DateTime.UtcNow.Minute == 0)                        // every full hour
            {
                // Hourly work keys on UTC minute 0. The minute rows are summed first, and then
                // minute rows older than two days are deleted.
                writeEventStatisticsByHours();
                deleteOldEventStatisticsByMin();
            }
            // Midnight is judged by the local clock, unlike the UTC minute checks above.
            if (DateTime.Now.Minute == 0 && DateTime.Now.Hour == 0)  // every midnight
            {
                // The daily row sums the hourly rows of the past 24 hours. When local midnight
                // also falls on UTC minute 0, the hourly row written just above is included.
                writeEventStatisticsByDays();
                // Runs after writeHostStatistics has already added this minute's counts to Hosts,
                // so those counts are zeroed together with the rest of the day's totals.
                deleteAllHostStatistics();
            }

            // Watchdog: Is Event Process working?
            if (AppProperties.WatchdogErrorCount > 3 && TM.currentRunLevel == 9)     // 5-6 minuts no event process activity and runlevel = 9 (normal = event process run level)
            {
                // WatchdogErrorCount is raised in writeEventStatisticsByMin when more than 100
                // events are queued and none were stored in the last minute. A value above 3
                // therefore means four such minutes without a reset. The counter is zeroed before
                // run level 8 is requested, and this happens only at run level 9.
                AppProperties.WatchdogErrorCount = 0;
                TM.requestedRunLevelDown(8);    // restart Event Process System
                ActionExecute.actionShowTextInQVP6("TM Watchdog: Watchdog detected a hanging SQL connection, restarting event process thread again!");
            }

            // Cleared only if every step above returned normally.
            jobExecutingOneMinuteTimer = false;
        }


        /// <summary>
        /// For each registered host with events, adds the in-memory counts to its Hosts row, or
        /// inserts a row if none exists, and then zeroes the in-memory counts. Because the database
        /// rows accumulate, the in-memory counters hold only the change since the previous tick.
        /// Any exception stops the loop, is logged and raises ErrorCountStoringEventsInDB; hosts
        /// not yet reached keep their counts for the next tick.
        /// </summary>
        private void writeHostStatistics()
        {

            try
            {
                // loop for each host
                for (int i = 0; i < AppProperties.TMHostsObjectIndex.Count; i++)
                {
                    // Hosts with no events cause no query, but their counters are still zeroed
                    // below.
                    if (AppProperties.TMHostsObject[i].TotalSinceMidnight > 0)
                    {
                        DataSet lDS = new DataSet();
                        SqlCommand selectCmd = new SqlCommand("SELECT * FROM Hosts WHERE HostName = @HostName ", new SqlConnection(AppProperties.ConnectionString));
                        selectCmd.Parameters.Add("@HostName", SqlDbType.NVarChar, 256).Value = AppProperties.TMHostsObject[i].HostName;
                        // The adapter opens and closes the lookup connection itself; only the
                        // first matching row is used below.
                        new SqlDataAdapter(selectCmd).Fill(lDS);
                        if (lDS.Tables[0].Rows.Count > 0)
                        {
                            // Hostname in der db vorhanden

                            string sqlStmt = "UPDATE Hosts set " +
                                            "HostLastContact = @HostLastContact, TotalSinceMidnight = @TotalSinceMidnight, EmergSinceMidnight = @EmergSinceMidnight, AlertSinceMidnight = @AlertSinceMidnight, "
                                            + "CriticalSinceMidnight = @CriticalSinceMidnight, ErrorSinceMidnight = @ErrorSinceMidnight, WanringSinceMidnight = @WanringSinceMidnight, "
                                            + "NoticeSinceMidnight = @NoticeSinceMidnight, InfoSinceMidnight = @InfoSinceMidnight, DebugSinceMidnight = @DebugSinceMidnight "
                                            + "WHERE HostName = @HostName ";
                            using (SqlConnection conn = new SqlConnection())
                            {
                                conn.ConnectionString = AppProperties.ConnectionString;
                                conn.Open();
                                SqlCommand cmd = new SqlCommand(@sqlStmt, conn);
                                cmd.Parameters.Add("@HostLastContact", SqlDbType.DateTime).Value = AppProperties.TMHostsObject[i].HostLastContact;
                                // Each column becomes the database value plus this minute's count.
                                // For example, a row holding 120 with 5 new events writes 125. A
                                // NULL column cannot be cast to int, so it throws into the catch
                                // below.
                                cmd.Parameters.Add("@TotalSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].TotalSinceMidnight + (int)lDS.Tables[0].Rows[0]["TotalSinceMidnight"];
                                cmd.Parameters.Add("@EmergSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].EmergSinceMidnight + (int)lDS.Tables[0].Rows[0]["EmergSinceMidnight"];
                                cmd.Parameters.Add("@AlertSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].AlertSinceMidnight + (int)lDS.Tables[0].Rows[0]["AlertSinceMidnight"];
                                cmd.Parameters.Add("@CriticalSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].CriticalSinceMidnight + (int)lDS.Tables[0].Rows[0]["CriticalSinceMidnight"];
                                cmd.Parameters.Add("@ErrorSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].ErrorSinceMidnight + (int)lDS.Tables[0].Rows[0]["ErrorSinceMidnight"];
                                cmd.Parameters.Add("@WanringSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].WanringSinceMidnight + (int)lDS.Tables[0].Rows[0]["WanringSinceMidnight"];
                                cmd.Parameters.Add("@NoticeSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].NoticeSinceMidnight + (int)lDS.Tables[0].Rows[0]["NoticeSinceMidnight"];
                                cmd.Parameters.Add("@InfoSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].InfoSinceMidnight + (int)lDS.Tables[0].Rows[0]["InfoSinceMidnight"];
                                cmd.Parameters.Add("@DebugSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].DebugSinceMidnight + (int)lDS.Tables[0].Rows[0]["DebugSinceMidnight"];
                                cmd.Parameters.Add("@HostName", SqlDbType.NVarChar, 256).Value = AppProperties.TMHostsObject[i].HostName;
                                cmd.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            // Hostname not in db, add host to db

                            string sqlStmt = "INSERT INTO Hosts (HostIP, HostName, DNSName, MyName, HostLastContact, TotalSinceMidnight, EmergSinceMidnight, AlertSinceMidnight, CriticalSinceMidnight, "
                                                                    + "ErrorSinceMidnight, WanringSinceMidnight, NoticeSinceMidnight, InfoSinceMidnight, DebugSinceMidnight) "
                                                                    + "VALUES (@HostIP, @HostName, @DNSName, @MyName, @HostLastContact, @TotalSinceMidnight, @EmergSinceMidnight, @AlertSinceMidnight, @CriticalSinceMidnight, "
                                                                    + "@ErrorSinceMidnight, @WanringSinceMidnight, @NoticeSinceMidnight, @InfoSinceMidnight, @DebugSinceMidnight) ";
                            using (SqlConnection conn = new SqlConnection())
                            {
                                conn.ConnectionString = AppProperties.ConnectionString;
                                conn.Open();
                                SqlCommand cmd = new SqlCommand(@sqlStmt, conn);
                                // The address and the three names are written only on insert;
                                // updates change only the contact time and counts.
                                cmd.Parameters.Add("@HostIP", SqlDbType.BigInt).Value = AppProperties.TMHostsObject[i].HostIP;
                                cmd.Parameters.Add("@HostName", SqlDbType.NVarChar, 256).Value = AppProperties.TMHostsObject[i].HostName;
                                cmd.Parameters.Add("@DNSName", SqlDbType.NVarChar, 256).Value = AppProperties.TMHostsObject[i].DNSName;
                                cmd.Parameters.Add("@MyName", SqlDbType.NVarChar, 256).Value = AppProperties.TMHostsObject[i].MyName;
                                cmd.Parameters.Add("@HostLastContact", SqlDbType.DateTime).Value = AppProperties.TMHostsObject[i].HostLastContact;
                                cmd.Parameters.Add("@TotalSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].TotalSinceMidnight;
                                cmd.Parameters.Add("@EmergSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].EmergSinceMidnight;
                                cmd.Parameters.Add("@AlertSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].AlertSinceMidnight;
                                cmd.Parameters.Add("@CriticalSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].CriticalSinceMidnight;
                                cmd.Parameters.Add("@ErrorSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].ErrorSinceMidnight;
                                cmd.Parameters.Add("@WanringSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].WanringSinceMidnight;
                                cmd.Parameters.Add("@NoticeSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].NoticeSinceMidnight;
                                cmd.Parameters.Add("@InfoSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].InfoSinceMidnight;
                                cmd.Parameters.Add("@DebugSinceMidnight", SqlDbType.Int).Value = AppProperties.TMHostsObject[i].DebugSinceMidnight;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    /////////// immer
                    AppProperties.TMHostsObject[i].TotalSinceMidnight = 0;
                    // Reached for every host whether or not it was written, so counts already
                    // added to the database are not added again on the next tick.
                    AppProperties.TMHostsObject[i].EmergSinceMidnight = 0;
                    AppProperties.TMHostsObject[i].AlertSinceMidnight = 0;
                    AppProperties.TMHostsObject[i].CriticalSinceMidnight = 0;
                    AppProperties.TMHostsObject[i].ErrorSinceMidnight = 0;
                    AppProperties.TMHostsObject[i].WanringSinceMidnight = 0;
                    AppProperties.TMHostsObject[i].NoticeSinceMidnight = 0;
                    AppProperties.TMHostsObject[i].InfoSinceMidnight = 0;
                    AppProperties.TMHostsObject[i].DebugSinceMidnight = 0;
                }
            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB = AppProperties.ErrorCountStoringEventsInDB + 1;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.minuteTimerThread, "Error writing hosts statistics to db. " + e.Message);
            }
        }


        /// <summary>
        /// Inserts one row stamped with the current UTC time holding the eight severity counts,
        /// then updates the watchdog counter and clears the counters. On failure neither follow-up
        /// runs, so the counts roll into the next minute's row and the watchdog counter stays
        /// unchanged.
        /// </summary>
        private void writeEventStatisticsByMin()
        {
            string sqlStmt = "INSERT INTO EventStatisticsByMin (EventStatisticTimeStamp, EventsEmerg, EventsAlert, EventsCritical, EventsError, EventsWarning, EventsNotice, EventsInfo, EventsDebug) VALUES "
                                                                + "(@EventStatisticTimeStamp, @EventsEmerg, @EventsAlert, @EventsCritical, @EventsError, @EventsWarning, @EventsNotice, @EventsInfo, @EventsDebug) ";
            try
            {
                using (SqlConnection conn = new SqlConnection())
                {
                    conn.ConnectionString = AppProperties.ConnectionString;
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(@sqlStmt, conn);
                    cmd.Parameters.Add("@EventStatisticTimeStamp", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    cmd.Parameters.Add("@EventsEmerg", SqlDbType.Int).Value = AppProperties.TMStatictics.TMEmergEventsReceivedLastMin;
                    cmd.Parameters.Add("@EventsAlert", SqlDbType.Int).Value = AppProperties.TMStatictics.TMAlertEventsReceivedLastMin;
                    cmd.Parameters.Add("@EventsCritical", SqlDbType.Int).Value = AppProperties.TMStatictics.TMCriticalEventsReceivedLastMin;
                    cmd.Parameters.Add("@EventsError", SqlDbType.Int).Value = AppProperties.TMStatictics.TMErrorEventsReceivedLastMin;
                    cmd.Parameters.Add("@EventsWarning", SqlDbType.Int).Value = AppProperties.TMStatictics.TMWarningEventsReceivedLastMin;
                    cmd.Parameters.Add("@EventsNotice", SqlDbType.Int).Value = AppProperties.TMStatictics.TMNoticeEventsReceivedLastMin;
                    cmd.Parameters.Add("@EventsInfo", SqlDbType.Int).Value = AppProperties.TMStatictics.TMInfoEventsReceivedLastMin;
                    cmd.Parameters.Add("@EventsDebug", SqlDbType.Int).Value = AppProperties.TMStatictics.TMDebugEventsReceivedLastMin;
                    cmd.ExecuteNonQuery();
                }


                // hacking timer: Precautionary Warning severity type for hanging sql connection if too many events in Queue (too many!)
                if (AppProperties.EventBuffer.Count > 100 && AppProperties.TMStatictics.TMEventsStoredLastMin == 0)
                {
                    // Examples: 150 queued and 0 stored raises the count. 50 queued and 0 stored
                    // leaves it unchanged. 5 queued, or more than one stored, resets it. 150
                    // queued with exactly 1 stored neither raises nor resets it.
                    AppProperties.WatchdogErrorCount = AppProperties.WatchdogErrorCount + 1;
                }
                if (AppProperties.EventBuffer.Count < 10 || AppProperties.TMStatictics.TMEventsStoredLastMin > 1)
                {
                    AppProperties.WatchdogErrorCount = 0;
                }

                //reset statistics fields
                prepareDeleteEventStatisticBlock();

            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB = AppProperties.ErrorCountStoringEventsInDB + 1;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.minuteTimerThread, "Error in storing statistics by-Min to db: " + e.Message);
            }
        }


        /// <summary>
        /// Keeps two days of minute rows: anything stamped more than 48 hours before now is
        /// deleted. A failure counts toward the rescue-mode threshold just like a write error.
        /// </summary>
        private void deleteOldEventStatisticsByMin ()
        {
            string sqlStmt = "DELETE FROM EventStatisticsByMin WHERE EventStatisticTimeStamp < @EventStatisticTimeStamp ";
            try
            {
                using (SqlConnection conn = new SqlConnection())
                {
                    conn.ConnectionString = AppProperties.ConnectionString;
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(@sqlStmt, conn);
                    cmd.Parameters.Add("@EventStatisticTimeStamp", SqlDbType.DateTime).Value = DateTime.UtcNow.AddDays(-2);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB = AppProperties.ErrorCountStoringEventsInDB + 1;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.minuteTimerThread, "Error in deleting statistics by-Min from db: " + e.Message);
            }
        }


        /// <summary>
        /// Same pattern as the minute clean-up, applied to hourly rows with a 32-day window.
        /// </summary>
        private void deleteOldEventStatisticsByHour()
        {
            string sqlStmt = "DELETE FROM EventStatisticsByHour WHERE EventStatisticTimeStamp < @EventStatisticTimeStamp ";
            try
            {
                using (SqlConnection conn = new SqlConnection())
                {
                    conn.ConnectionString = AppProperties.ConnectionString;
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(@sqlStmt, conn);
                    cmd.Parameters.Add("@EventStatisticTimeStamp", SqlDbType.DateTime).Value = DateTime.UtcNow.AddDays(-32);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB = AppProperties.ErrorCountStoringEventsInDB + 1;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.minuteTimerThread, "Error in deleting statistics by-Hour from db: " + e.Message);
            }
        }


        /// <summary>
        /// Zeroes the counters of every row in Hosts, since the statement has no WHERE clause. Host
        /// names, addresses and last-contact times stay. A failure raises the shared error count.
        /// </summary>
        public static void deleteAllHostStatistics()
        {
            string sqlStmt = "UPDATE Hosts set TotalSinceMidnight = '0', EmergSinceMidnight = '0', AlertSinceMidnight = '0', CriticalSinceMidnight = '0', "
                                            + "ErrorSinceMidnight = '0', WanringSinceMidnight = '0', NoticeSinceMidnight = '0', InfoSinceMidnight = '0', DebugSinceMidnight = '0' ";
            try
            {
                using (SqlConnection conn = new SqlConnection())
                {
                    conn.ConnectionString = AppProperties.ConnectionString;
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(@sqlStmt, conn);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB = AppProperties.ErrorCountStoringEventsInDB + 1;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.minuteTimerThread, "Error in deleting hosts statistics from db: " + e.Message);
            }
        }



        /// <summary>
        /// Sums the eight severity columns of minute rows newer than one hour and inserts the
        /// totals as one hourly row stamped now. An aggregate without GROUP BY returns exactly one
        /// row, so the row-count check passes even when no rows match. In that case the sums are
        /// NULL, the int casts throw, and the catch logs the error and raises the error count.
        /// </summary>
        private void writeEventStatisticsByHours()
        {
            try
            {
                string dbStmt = "SELECT SUM(EventsEmerg) AS Expr1, SUM(EventsAlert) AS Expr2, SUM(EventsCritical) AS Expr3, SUM(EventsError) AS Expr4, "
                                                                + "SUM(EventsWarning) AS Expr5, SUM(EventsNotice) AS Expr6, SUM(EventsInfo) AS Expr7, SUM(EventsDebug) AS Expr8 FROM EventStatisticsByMin "
                                                                + "WHERE EventStatisticTimeStamp > @EventStatisticTimeStamp";
                string tableStmt = "INSERT INTO EventStatisticsByHour (EventStatisticTimeStamp, EventsEmerg, EventsAlert, EventsCritical, EventsError, EventsWarning, EventsNotice, "
                                    + "EventsInfo, EventsDebug) "
                                    + "VALUES (@EventStatisticTimeStamp, @EventsEmerg, @EventsAlert, @EventsCritical, @EventsError, @EventsWarning, @EventsNotice, @EventsInfo, @EventsDebug) ";

                DataSet myDS = new DataSet();
                SqlDataAdapter myDA;
                SqlConnection myConnection = new SqlConnection(AppProperties.ConnectionString);
                SqlCommand myCmmd = new SqlCommand(@dbStmt, myConnection);
                myCmmd.Parameters.Add("@EventStatisticTimeStamp", SqlDbType.DateTime).Value = DateTime.UtcNow.AddHours(-1);
                myDA = new SqlDataAdapter(myCmmd);
                myDA.Fill(myDS);
                if (myDS.Tables[0].Rows.Count == 1)
                {
                    using (SqlConnection conn = new SqlConnection())
                    {
                        conn.ConnectionString = AppProperties.ConnectionString;
                        conn.Open();
                        SqlCommand cmd = new SqlCommand(@tableStmt, conn);
                        cmd.Parameters.Add("@EventStatisticTimeStamp", SqlDbType.DateTime).Value = DateTime.UtcNow;
                        cmd.Parameters.Add("@EventsEmerg", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr1"];
                        cmd.Parameters.Add("@EventsAlert", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr2"];
                        cmd.Parameters.Add("@EventsCritical", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr3"];
                        cmd.Parameters.Add("@EventsError", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr4"];
                        cmd.Parameters.Add("@EventsWarning", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr5"];
                        cmd.Parameters.Add("@EventsNotice", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr6"];
                        cmd.Parameters.Add("@EventsInfo", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr7"];
                        cmd.Parameters.Add("@EventsDebug", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr8"];
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB = AppProperties.ErrorCountStoringEventsInDB + 1;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.minuteTimerThread, "Error in storing statistics by-Hours to db: " + e.Message);
            }
        }


        /// <summary>
        /// Applies the same roll-up one level higher: it sums hourly rows of the last 24 hours into
        /// one EventStatisticsByDay row. Empty input behaves as in the hourly version, ending in
        /// the catch.
        /// </summary>
        private void writeEventStatisticsByDays()
        {
            try
            {
                string dbStmt = "SELECT SUM(EventsEmerg) AS Expr1, SUM(EventsAlert) AS Expr2, SUM(EventsCritical) AS Expr3, SUM(EventsError) AS Expr4, "
                                                                + "SUM(EventsWarning) AS Expr5, SUM(EventsNotice) AS Expr6, SUM(EventsInfo) AS Expr7, SUM(EventsDebug) AS Expr8 FROM EventStatisticsByHour "
                                                                + "WHERE EventStatisticTimeStamp > @EventStatisticTimeStamp";
                string tableStmt = "INSERT INTO EventStatisticsByDay (EventStatisticTimeStamp, EventsEmerg, EventsAlert, EventsCritical, EventsError, EventsWarning, EventsNotice, "
                                    + "EventsInfo, EventsDebug) "
                                    + "VALUES (@EventStatisticTimeStamp, @EventsEmerg, @EventsAlert, @EventsCritical, @EventsError, @EventsWarning, @EventsNotice, @EventsInfo, @EventsDebug) ";

                DataSet myDS = new DataSet();
                SqlDataAdapter myDA;
                SqlConnection myConnection = new SqlConnection(AppProperties.ConnectionString);
                SqlCommand myCmmd = new SqlCommand(@dbStmt, myConnection);
                // The 24-hour window is measured back from the current UTC time, even though this
                // method runs at local midnight.
                myCmmd.Parameters.Add("@EventStatisticTimeStamp", SqlDbType.DateTime).Value = DateTime.UtcNow.AddDays(-1);
                myDA = new SqlDataAdapter(myCmmd);
                myDA.Fill(myDS);
                if (myDS.Tables[0].Rows.Count == 1)
                {
                    using (SqlConnection conn = new SqlConnection())
                    {
                        conn.ConnectionString = AppProperties.ConnectionString;
                        conn.Open();
                        SqlCommand cmd = new SqlCommand(@tableStmt, conn);
                        cmd.Parameters.Add("@EventStatisticTimeStamp", SqlDbType.DateTime).Value = DateTime.UtcNow;
                        cmd.Parameters.Add("@EventsEmerg", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr1"];
                        cmd.Parameters.Add("@EventsAlert", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr2"];
                        cmd.Parameters.Add("@EventsCritical", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr3"];
                        cmd.Parameters.Add("@EventsError", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr4"];
                        cmd.Parameters.Add("@EventsWarning", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr5"];
                        cmd.Parameters.Add("@EventsNotice", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr6"];
                        cmd.Parameters.Add("@EventsInfo", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr7"];
                        cmd.Parameters.Add("@EventsDebug", SqlDbType.Int).Value = (int)myDS.Tables[0].Rows[0]["Expr8"];
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB = AppProperties.ErrorCountStoringEventsInDB + 1;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.minuteTimerThread, "Error in storing statistics by-Hours to db: " + e.Message);
            }
        }

    } // class
} // namespace
