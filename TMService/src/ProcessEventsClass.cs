/*
 * Drains the shared event buffer on one worker thread: each queued event has its hash checked and
 * passes the filter of its TLPP group, then gets a new hash and a chain hash linking it to the
 * event before it. Next it is written to the Events table over one SQL connection, queued for the
 * action filter and queued for each of the 16 RTV sessions whose filters it passes.
 * startThreadProcessEventsLoop must run first: it queues a startup event, resets the outgoing
 * buffers, loads the TLPP and RTV filter tables and opens the connection that saveMessagesInDB
 * uses. Failures that cannot be retried turn off saving, set rescue mode and ask TM for run level
 * 0.
 */
namespace TMService
{
    using Messages;
    using System;
    using System.Collections;
    using System.Data;
    using System.Data.SqlClient;
    using System.Threading;

    internal class ProcessEventsClass
    {
        /// <summary>
        /// Checked on every pass of both loops; setting it true ends the loop after the event in
        /// progress, then the connection is closed.
        /// </summary>
        public bool StopThreadProcessEventsLoop;
        /// <summary>
        /// True from just before the loop starts until the loop method returns, whether it ends
        /// normally or through its error handler.
        /// </summary>
        public bool isRunningThreadProcessEvents;
        /// <summary>
        /// Maps each TLPPID to the FilterDetails value of its TLPP group; ProcessEvents looks up an
        /// event's EventTLPPNo here to choose the filter it must pass.
        /// </summary>
        private static SortedList TLPPGroupFilterIDIndex = new SortedList();
        private static DataSet TLPPGroupFilterIDs;
        /// <summary>
        /// Rows are read by position: row i is taken as the definition for RTV session i, so row
        /// order must match the session numbers 0 to 15.
        /// </summary>
        private static DataSet RTVFilterDefinitions;
        private SqlConnection SqlDataConnection;
        /// <summary>
        /// Chain hash of the last event that got a valid hash; empty means the next valid event
        /// starts a new chain seeded with the text "filtering".
        /// </summary>
        private string previousChainHash = "";
        private bool reconnectToSQLServer = true;

        public void startThreadProcessEventsLoop()
        {
            // The startup event is queued before the buffers and filter tables are set up, so it
            // becomes the first event processed once the connection is open.
            this.insertTMStartupMessage();
            AppProperties.EventBufferForActionFilter.ClearMessages();
            // 16 buffers, one for each RTV session, matching the 0 to 15 loop in ProcessEvents.
            for (int i = 0; i < 16; i++)
            {
                AppProperties.EventBufferForRTV[i].ClearMessages();
            }
            // Both block flags are cleared here; in this class they are set only when a queue is
            // full, so a restart reopens forwarding.
            AppProperties.BlockRTVMessagesOneMinute = false;
            AppProperties.BlockActionMessagesOneMinute = false;
            updateEventProcessRelatedTables();
            this.isRunningThreadProcessEvents = true;
            try
            {
                // The outer loop opens a fresh connection each time the inner loop exits because
                // reconnectToSQLServer became true while saving is still on.
                while (!this.StopThreadProcessEventsLoop && AppProperties.SaveEventsToDBSQLConnectionSatus)
                {
                    this.SqlDataConnection = new SqlConnection();
                    this.SqlDataConnection.ConnectionString = AppProperties.ConnectionString;
                    this.SqlDataConnection.Open();
                    this.reconnectToSQLServer = false;
                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TMModuleNames.ProcessEvents, "Connected to SQL server, starting now process loop.");
                    while ((!this.StopThreadProcessEventsLoop && AppProperties.SaveEventsToDBSQLConnectionSatus) && !this.reconnectToSQLServer)
                    {
                        // Sleeps 50 ms when idle so an empty buffer does not keep a CPU core busy.
                        if (AppProperties.EventBuffer.Count == 0)
                        {
                            Thread.Sleep(50);
                        }
                        else
                        {
                            this.ProcessEvents();
                        }
                    }
                }
                // Close errors are swallowed, because the loop is ending anyway and the connection
                // may already be broken.
                try
                {
                    this.SqlDataConnection.Close();
                }
                catch
                {
                }
            }
            catch (Exception exception)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ProcessEvents, "General error in in processing events (filter or sql-db): " + exception.Message);
                AppProperties.SaveEventsToDBSQLConnectionSatus = false;
                AppProperties.eventRescueMode = true;
                TM.requestedRunLevelDown(0);
            }
            this.isRunningThreadProcessEvents = false;
        }

        /// <summary>
        /// Static and used by every instance; the new tables replace the old ones, so a reload
        /// takes effect for the next event processed.
        /// </summary>
        public static void updateEventProcessRelatedTables()
        {
            try
            {
                // exp1 is the TLPP id and exp2 the group's FilterDetails; both are cast to int
                // when the index is built.
                string SQLComm = "SELECT TLPPs.TLPPID AS exp1, TLPPGroups.FilterDetails AS exp2 FROM TLPPs INNER JOIN TLPPGroups ON TLPPs.TLPPGroup = TLPPGroups.TLPPGroupID ";
                TLPPGroupFilterIDs = Common.FillDataSet(SQLComm);
                TLPPGroupFilterIDIndex = new SortedList();
                TLPPGroupFilterIDIndex.Clear();
                foreach (DataRow row in TLPPGroupFilterIDs.Tables[0].Rows)
                {
                    // SortedList.Add throws on a duplicate TLPPID; the catch below then logs it,
                    // leaving the index partly filled and RTVFilterDefinitions not reloaded.
                    TLPPGroupFilterIDIndex.Add((int)row["exp1"], (int)row["exp2"]);
                }
                SQLComm = "SELECT * FROM RTVFilterDefinitions ";
                RTVFilterDefinitions = Common.FillDataSet(SQLComm);
            }
            catch (Exception exception)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ProcessEvents, "Error in getting Filter IDs for the TLPP-Group or RTVs: " + exception.Message);
            }
        }

        public void ProcessEvents()
        {
            bool hashValid = false;
            try
            {
                if (AppProperties.SaveEventsToDBSQLConnectionSatus)
                {
                    DefinitionEventMessageList.EventMessageObject message = AppProperties.EventBuffer.GetMessage();
                    // Events with an empty hash skip the check, so hashValid stays false and they
                    // are stored without a new hash or chain hash.
                    if (message.EventMessageHash.Length > 0)
                    {
                        try
                        {
                            // The expected hash covers host name, facility, level and message text
                            // joined with no separators, the same formula insertTMStartupMessage
                            // uses.
                            if (message.EventMessageHash == DESEncryption.GetMd5Sum(message.EventHostName + message.EventFacility.ToString() + message.EventLevel.ToString() + message.EventMessage))
                            {
                                hashValid = true;
                            }
                            else
                            {
                                hashValid = false;
                                ActionExecute.actionShowTextInQVP6("Compare", "Emergency", message.EventHostName, message.EventMessage, "Message has invalid hash value! ");
                            }
                        }
                        catch
                        {
                            hashValid = false;
                            ActionExecute.actionShowTextInQVP6("DESEncryt", "Emergency", message.EventHostName, message.EventMessage, "Message has invalid hash value! ");
                        }
                    }
                    // An event passes when it has TLPP number 0, when its TLPP is not in the
                    // index, or when its group's filter returns true; the filter takes the event
                    // by ref and may change it.
                    if ((message.EventTLPPNo == 0) || !TLPPGroupFilterIDIndex.ContainsKey(message.EventTLPPNo) || FilterThreads.runMessageAgainFilterObject((int)TLPPGroupFilterIDIndex[message.EventTLPPNo], ref message))
                    {
                        if (hashValid)
                        {
                            // The hash is computed again after filtering, because the filter may
                            // have changed the fields it covers.
                            message.EventMessageHash = DESEncryption.GetMd5Sum(message.EventHostName + message.EventFacility.ToString() + message.EventLevel.ToString() + message.EventMessage);
                            if (this.previousChainHash.Length == 0)
                            {
                                message.EventMessageChainHash = DESEncryption.GetMd5Sum(message.EventMessageHash + "filtering");
                            }
                            else
                            {
                                // Each chain hash covers this event's hash plus the previous chain
                                // hash, so changing, removing or reordering a stored event breaks
                                // every later link.
                                message.EventMessageChainHash = DESEncryption.GetMd5Sum(message.EventMessageHash + this.previousChainHash);
                            }
                            this.previousChainHash = message.EventMessageChainHash;
                        }
                        // With enableProcessingEvents off, events are stored only during odd
                        // minutes: at 10:07 they are saved, at 10:08 skipped. Skipped events still
                        // go to the action and RTV queues.
                        if (AppProperties.enableProcessingEvents || (DateTime.Now.Minute % 2) == 1)
                        {
                            // Five attempts with waits of 1, 5, 10 and 60 seconds, so one failing
                            // event can stall this thread for 76 seconds plus command timeouts.
                            if (!this.saveMessagesInDB(message))
                            {
                                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ProcessEvents, "Failed to store event in DB, 1st time - will retry again!");
                                Thread.Sleep(1000);
                                if (!this.saveMessagesInDB(message))
                                {
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TMModuleNames.ProcessEvents, "Failed to store event in DB, 2nd time - will retry again!");
                                    Thread.Sleep(5000);
                                    if (!this.saveMessagesInDB(message))
                                    {
                                        Logging.logMessage(Logging.SyslogSeverityTypes.Notice, Logging.TMModuleNames.ProcessEvents, "Failed to store event in DB, 3rd time - will retry again!");
                                        Thread.Sleep(10000);
                                        if (!this.saveMessagesInDB(message))
                                        {
                                            Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.ProcessEvents, "Failed to store event in DB, 4th time - will retry again!");
                                            Thread.Sleep(60000);
                                            if (!this.saveMessagesInDB(message))
                                            {
                                                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ProcessEvents, "Failed to store event in DB, 5th time - giving up! Going down to run level 0 to restart service.");
                                                // After the fifth failure the event goes back into
                                                // the main buffer and the service is taken down;
                                                // control still reaches the action and RTV
                                                // forwarding below.
                                                AppProperties.EventBuffer.AddMessage(message);
                                                AppProperties.SaveEventsToDBSQLConnectionSatus = false;
                                                TM.requestedRunLevelDown(0);
                                                AppProperties.eventRescueMode = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (!AppProperties.BlockActionMessagesOneMinute)
                        {
                            // Once the action queue holds bufferSizeM events, this event is not
                            // queued and the flag is set, so later events are not offered to the
                            // action filter until the flag is cleared.
                            if (AppProperties.EventBufferForActionFilter.Count < AppProperties.bufferSizeM)
                            {
                                AppProperties.EventBufferForActionFilter.AddMessage(message);
                            }
                            else
                            {
                                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ProcessEvents, "Limit of message queue (" + AppProperties.bufferSizeM + " waiting messages) for action filtering reached. Incoming messages to be checked for an action will be dropped, thread for one minute suppended!");
                                AppProperties.BlockActionMessagesOneMinute = true;
                            }
                        }
                        if (!AppProperties.BlockRTVMessagesOneMinute)
                        {
                            for (int i = 0; i <= 15; i++)
                            {
                                // Only sessions whose SessionStatus is true get the event run
                                // through their filters.
                                if (AppProperties.RTVConfigBlock[i].SessionStatus)
                                {
                                    this.saveMessageInOutgoingRTVBuffer(i, message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ProcessEvents, "Error in processing events. " + exception.ToString());
                AppProperties.SaveEventsToDBSQLConnectionSatus = false;
                TM.requestedRunLevelDown(0);
                AppProperties.eventRescueMode = true;
            }
        }

        /// <summary>
        /// Needs SqlDataConnection to be open; it returns true once the row is inserted and false
        /// after any exception, which it counts but does not log.
        /// </summary>
        public bool saveMessagesInDB(DefinitionEventMessageList.EventMessageObject msg)
        {
            string cmdText = "INSERT INTO Events (EventDateTime, EventFacility, EventLevel, EventVersion, EventHostName, EventAppName, EventProgID, EventMsgID, EventUser, EventMessage, EventSDtimeQuality, EventSDorigin, EventSDmeta, EventSDother, EventURL, FWEvent, FWSourceIP, FWSourcePort, FWProtocol, FWDestinationIP, FWDestinationPort, EventTLPPNo, EventDeletionDate, EventMessageHash, EventMessageChainHash, EventManipulationBits) VALUES (@EventDateTime,@EventFacility,@EventLevel,@EventVersion,@EventHostName,@EventAppName,@EventProgID,@EventMsgID,@EventUser,@EventMessage,@EventSDtimeQuality,@EventSDorigin,@EventSDmeta,@EventSDother,@EventURL,@FWEvent,@FWSourceIP,@FWSourcePort,@FWProtocol,@FWDestinationIP,@FWDestinationPort,@EventTLPPNo,@EventDeletionDate,@EventMessageHash,@EventMessageChainHash,@EventManipulationBits) ";
            // Truncation keeps the text within the NVarChar(4000) parameter; the shortened text is
            // written to msg before the insert.
            if (msg.EventMessage.Length > 4000)
            {
                msg.EventMessage = msg.EventMessage.Substring(0, 4000);
            }
            try
            {
                // Every field is sent as a typed parameter, and the 15-second timeout limits each
                // retry attempt made by ProcessEvents.
                SqlCommand command = new SqlCommand(cmdText, this.SqlDataConnection) {
                    CommandTimeout = 15
                };
                command.Parameters.Add("@EventDateTime", System.Data.SqlDbType.DateTime).Value = msg.EventDateTime;
                command.Parameters.Add("@EventFacility", System.Data.SqlDbType.TinyInt).Value = msg.EventFacility;
                command.Parameters.Add("@EventLevel", System.Data.SqlDbType.TinyInt).Value = msg.EventLevel;
                command.Parameters.Add("@EventVersion", System.Data.SqlDbType.TinyInt).Value = msg.EventVersion;
                command.Parameters.Add("@EventHostName", System.Data.SqlDbType.NVarChar, 255).Value = msg.EventHostName;
                command.Parameters.Add("@EventAppName", System.Data.SqlDbType.NVarChar, 48).Value = msg.EventAppName;
                command.Parameters.Add("@EventProgID", System.Data.SqlDbType.NVarChar, 128).Value = msg.EventProgID;
                command.Parameters.Add("@EventMsgID", System.Data.SqlDbType.NVarChar, 32).Value = msg.EventMsgID;
                command.Parameters.Add("@EventUser", System.Data.SqlDbType.NVarChar, 64).Value = msg.EventUser;
                command.Parameters.Add("@EventMessage", System.Data.SqlDbType.NVarChar, 4000).Value = msg.EventMessage;
                command.Parameters.Add("@EventSDtimeQuality", System.Data.SqlDbType.NVarChar, 128).Value = msg.EventSDtimeQuality;
                command.Parameters.Add("@EventSDorigin", System.Data.SqlDbType.NVarChar, 128).Value = msg.EventSDorigin;
                command.Parameters.Add("@EventSDmeta", System.Data.SqlDbType.NVarChar, 128).Value = msg.EventSDmeta;
                command.Parameters.Add("@EventSDother", System.Data.SqlDbType.NVarChar, 128).Value = msg.EventSDother;
                command.Parameters.Add("@EventURL", System.Data.SqlDbType.NVarChar, 128).Value = msg.EventURL;
                command.Parameters.Add("@FWEvent", System.Data.SqlDbType.NVarChar, 64).Value = msg.FWEvent;
                command.Parameters.Add("@FWSourceIP", System.Data.SqlDbType.BigInt).Value = msg.FWSourceIP;
                command.Parameters.Add("@FWSourcePort", System.Data.SqlDbType.Int).Value = msg.FWSourcePort;
                command.Parameters.Add("@FWProtocol", System.Data.SqlDbType.SmallInt).Value = msg.FWProtocol;
                command.Parameters.Add("@FWDestinationIP", System.Data.SqlDbType.BigInt).Value = msg.FWDestinationIP;
                command.Parameters.Add("@FWDestinationPort", System.Data.SqlDbType.Int).Value = msg.FWDestinationPort;
                command.Parameters.Add("@EventTLPPNo", System.Data.SqlDbType.Int).Value = msg.EventTLPPNo;
                command.Parameters.Add("@EventDeletionDate", System.Data.SqlDbType.DateTime).Value = msg.EventDeletionDate;
                command.Parameters.Add("@EventMessageHash", System.Data.SqlDbType.NVarChar, 64).Value = msg.EventMessageHash;
                command.Parameters.Add("@EventMessageChainHash", System.Data.SqlDbType.NVarChar, 64).Value = msg.EventMessageChainHash;
                command.Parameters.Add("@EventManipulationBits", System.Data.SqlDbType.Int).Value = msg.EventManipulationBits;
                command.ExecuteNonQuery();
                // Counted only when ExecuteNonQuery returns without throwing.
                AppProperties.TMStatictics.TMEventsStoredLastMin++;
                return true;
            }
            catch
            {
                AppProperties.ErrorCountStoringEventsInDB++;
                return false;
            }
        }

        /// <summary>
        /// Runs the event through up to four filters defined in row RTVsessionID, combines their
        /// results left to right, and queues the event for that session when the result is true.
        /// </summary>
        private void saveMessageInOutgoingRTVBuffer(int RTVsessionID, DefinitionEventMessageList.EventMessageObject msg)
        {
            // Null bounds become 2000-01-01 and 2099-12-31, so a session with neither bound set is
            // always open. Both checks are strict and use UTC.
            DateTime fromDateTime = Convert.IsDBNull(RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVFromDateTime"]) ? DateTime.Parse("2000-01-01 00:00:00") : ((DateTime)RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVFromDateTime"]);
            DateTime toDateTime = Convert.IsDBNull(RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVToDateTime"]) ? DateTime.Parse("2099-12-31 00:00:00") : ((DateTime)RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVToDateTime"]);
            if ((fromDateTime < DateTime.UtcNow) && (toDateTime > DateTime.UtcNow))
            {
                int activeFilterCount = 0;
                if ((bool)RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVFilterDetails1Active"])
                {
                    activeFilterCount++;
                }
                if ((bool)RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVFilterDetails2Active"])
                {
                    activeFilterCount++;
                }
                if ((bool)RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVFilterDetails3Active"])
                {
                    activeFilterCount++;
                }
                if ((bool)RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVFilterDetails4Active"])
                {
                    activeFilterCount++;
                }
                // With no active filters nothing is queued, so a session needs at least one active
                // filter to receive events.
                if (activeFilterCount > 0)
                {
                    bool[] filterReturns = new bool[activeFilterCount];
                    // One link fewer than results; with a single active filter this array is empty
                    // and checkBooleanChain returns that filter's result.
                    bool[] filterAndOr = new bool[activeFilterCount - 1];
                    int index = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        string filterNumber = Convert.ToString(i + 1);
                        if ((bool)RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVFilterDetails" + filterNumber + "Active"])
                        {
                            // The And flag of each active filter except the last joins its result
                            // to the next active one. With filters 1 and 3 active, results are
                            // [r1, r3] and links are [And1].
                            if (index < (activeFilterCount - 1))
                            {
                                // A null And flag is read as AND.
                                filterAndOr[index] = Convert.IsDBNull(RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVFilterDetailsAnd" + filterNumber]) || ((bool)RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVFilterDetailsAnd" + filterNumber]);
                            }
                            // Waits in 50 ms steps until FilterThreads reports no filter running,
                            // then runs this filter.
                            while (FilterThreads.filterLangObjRunning)
                            {
                                Thread.Sleep(50);
                            }
                            // A null filter reference is passed to the filter runner as -1.
                            int filterDefID = Convert.IsDBNull(RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVFilterDetails" + filterNumber]) ? -1 : ((int)RTVFilterDefinitions.Tables[0].Rows[RTVsessionID]["RTVFilterDetails" + filterNumber]);
                            filterReturns[index] = FilterThreads.runMessageAgainFilterObject(filterDefID, ref msg);
                            index++;
                        }
                    }
                    if (this.checkBooleanChain(filterReturns, filterAndOr))
                    {
                        // A full queue for one session sets the flag that blocks RTV forwarding
                        // for all sessions, not just this one.
                        if (AppProperties.EventBufferForRTV[RTVsessionID].Count < AppProperties.bufferSizeM)
                        {
                            AppProperties.EventBufferForRTV[RTVsessionID].AddMessage(msg);
                        }
                        else
                        {
                            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TMModuleNames.ProcessEvents, "Limit of RTV message sending queue no. " + RTVsessionID.ToString() + " reached! New messages for all RTV session will be dropped, thread for one minute suppended!");
                            AppProperties.BlockRTVMessagesOneMinute = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Folds left to right with no precedence: results [true, false, true] with links [AND, OR]
        /// give (true AND false) OR true = true.
        /// </summary>
        private bool checkBooleanChain(bool[] filterReturns, bool[] filterAndOr)
        {
            if (filterAndOr.Length > 0)
            {
                bool result = filterReturns[0];
                for (int i = 0; i < filterAndOr.Length; i++)
                {
                    if (filterAndOr[i])
                    {
                        result &= filterReturns[i + 1];
                    }
                    else
                    {
                        result |= filterReturns[i + 1];
                    }
                }
                return result;
            }
            // Reached only with a single result; the caller never passes an empty results array.
            return filterReturns[0];
        }

        private void insertTMStartupMessage()
        {
            DefinitionEventMessageList.EventMessageObject startupMessage = new DefinitionEventMessageList.EventMessageObject(DateTime.UtcNow, 1, 4, 1, "localhost", "TM-Service", "", "", "System", "Thread Process Events started, ", "", "", "", "", "", "", 0L, 0, 0, 0L, 0, 1, DateTime.UtcNow.AddDays(10.0), "", "", 0);
            // Hashed with the same formula ProcessEvents checks, so the startup event passes
            // validation and begins the chain of the new run.
            startupMessage.EventMessageHash = DESEncryption.GetMd5Sum(startupMessage.EventHostName + startupMessage.EventFacility.ToString() + startupMessage.EventLevel.ToString() + startupMessage.EventMessage);
            // The empty chain hash is replaced in ProcessEvents when the event is hashed and
            // chained there.
            startupMessage.EventMessageChainHash = "";
            AppProperties.EventBuffer.AddMessage(startupMessage);
        }
    }
}
