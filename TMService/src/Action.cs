/*
 * Matches each incoming event message against action filters stored in the database and runs the
 * configured actions when a filter matches. ProcessActionThreadLoop loads the filter definitions
 * and actions into two static DataSets through updateActionRelatedTables, then polls
 * AppProperties.EventBufferForActionFilter and passes each message to
 * processEventsAgainstFilter_DoAction. That method checks each filter row's time window, its
 * optional source TLPP number and up to four detail filters run through FilterThreads, and joins
 * their results left to right with checkBooleanChain. On a match, do_action finds the action row
 * by ID with getActionRow and calls each enabled ActionExecute method. Both DataSets are shared by
 * all instances and must be filled before any message is processed.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace TMService
{
	/// <summary>
	/// Worker run by a polling loop; other code talks to it through the public flags: it sets
	/// StopThreadAction to end the loop and reads isRunningThreadAction and jobExecutingAction to
	/// see its state.
	/// </summary>
	class Action
	{
		//***********
		// variabler
		//***********
		public bool			isRunningThreadAction;
		/// <summary>
		/// Checked once per loop pass, so a stop takes effect after the current message, or within
		/// about 100 ms when the buffer is empty.
		/// </summary>
		public bool			StopThreadAction;
		/// <summary>
		/// True only while a single message is being matched and its actions run.
		/// </summary>
		public bool			jobExecutingAction;
        public string       ActionCommand = "";

        /// <summary>
        /// Static and shared by all instances; each call to updateActionRelatedTables replaces it.
        /// Until the first successful load it is null, and processing a message then throws inside
        /// the try and is only logged.
        /// </summary>
        private static DataSet		activeActionFilterDefinitions;
        /// <summary>
        /// Holds every row of the Actions table, active or not; getActionRow addresses it by row
        /// position.
        /// </summary>
        private static DataSet      activeActions;

        //***************************
        // public trådloop-funktion
        //***************************
		public void ProcessActionThreadLoop()
		{
			// Set before the initial database load, so the thread reports itself as running during
			// that read too.
			isRunningThreadAction = true;

			bool	threadLoopRunning = true;
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TMModuleNames.Action, "Action filter definition thread started.");

			//**********************
			//Update database tables
			//**********************
            updateActionRelatedTables();     
			
			//***********
			// Threadloop
			//***********
			while(threadLoopRunning && !StopThreadAction)
			{
				// if there is any message in our buffer
				if(AppProperties.EventBufferForActionFilter.Count != 0)
				{
                    // Exactly one message is taken per pass, and only after the count check, so
                    // GetMessage is never called on an empty buffer.
                    DefinitionEventMessageList.EventMessageObject msg = AppProperties.EventBufferForActionFilter.GetMessage();
					// The processing method catches its own exceptions, so this flag is always
					// reset after each message.
					jobExecutingAction = true;
                    processEventsAgainstFilter_DoAction(msg);
					jobExecutingAction = false;
				}
				else
				{
					// Idle wait keeps the poll from spinning and bounds how long a stop request
					// waits.
					System.Threading.Thread.Sleep(100);
				}
			}

			// Cleared only once the loop has exited.
			isRunningThreadAction = false;
		}

        //***********************************
        // update action related DB tables
        //***********************************
        public static void updateActionRelatedTables()
        {
            // Any failure is counted in AppProperties.ErrorCountStoringEventsInDB and logged. A
            // DataSet whose FillDataSet call fails keeps its previous contents, so one table can
            // be refreshed while the other is not.
            try
            {
                // SQL binds AND tighter than OR, so this selects rows whose triggered action is
                // active and at least one of the four detail flags or either source-TLPP flag is
                // true. A row selected only by a TLPP flag, with no detail slot enabled, is
                // skipped later because its slot count is zero.
                string SelectCommandText = "" +
					"SELECT ActionFilterDefinitions.* " +
					"FROM ActionFilterDefinitions " +
					"WHERE (ActionTriggeredActionActive = 'true') " +
					"AND (ActionFilterDetails1Active = 'true') " +
					"OR (ActionTriggeredActionActive = 'true') " +
					"AND (ActionFilterDetails2Active = 'true') " +
					"OR (ActionTriggeredActionActive = 'true') " +
					"AND (ActionFilterDetails3Active = 'true') " +
					"OR (ActionTriggeredActionActive = 'true') " +
					"AND (ActionFilterDetails4Active = 'true') " +
					"OR (ActionTriggeredActionActive = 'true') " +
					"AND (ActionFilterBySourceTLPPGroupActive = 'true') " +
					"OR (ActionTriggeredActionActive = 'true') " +
					"AND (ActionFilterBySourceTLPPsActive = 'true')";
                activeActionFilterDefinitions = Common.FillDataSet(SelectCommandText);

                SelectCommandText = "" +
					"SELECT Actions.* " +
					"FROM Actions";
                // Loaded without a filter; do_action checks ActionActive on each row itself.
                activeActions = Common.FillDataSet(SelectCommandText);

                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.Action, "Read active action filter definitions from DB:" + activeActionFilterDefinitions.Tables[0].Rows.Count.ToString() + ", read active actions from DB:" + activeActions.Tables[0].Rows.Count.ToString());
            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Error in getting active filter definition, filter details or action records: " + e.Message);
            }
        }

        //*************************************
        // execute actions if filters matching
        //*************************************
        private void processEventsAgainstFilter_DoAction(DefinitionEventMessageList.EventMessageObject msg)
        {
            // The whole method is guarded, so an exception on one filter row ends the pass for
            // this message and skips the remaining rows.
            try
            {
                if (activeActionFilterDefinitions.Tables[0].Rows.Count >= 1)
                {
                    //***************************
                    // itterate all action filter records (not important fro order)
                    //***************************
                    foreach (DataRow actionFilterDefinitionRow in activeActionFilterDefinitions.Tables[0].Rows)
                    {
                        // A NULL start date becomes 2000-01-01 and a NULL end date 2100-12-31,
                        // leaving that side open. Both are compared with DateTime.UtcNow, which
                        // ignores DateTimeKind, so stored values are compared as if they were UTC.
                        DateTime actionFromDateTime = (DBNull.Value.Equals(actionFilterDefinitionRow["ActionFromDateTime"]) ||
                            actionFilterDefinitionRow["ActionFromDateTime"] == null) ?
                            DateTime.Parse("2000-01-01 00:00:00") :
                            (DateTime)actionFilterDefinitionRow["ActionFromDateTime"];

                        DateTime actionToDateTime = (DBNull.Value.Equals(actionFilterDefinitionRow["ActionToDateTime"]) ||
                            actionFilterDefinitionRow["ActionToDateTime"] == null) ?
                            DateTime.Parse("2100-12-31 00:00:00") :
                            (DateTime)actionFilterDefinitionRow["ActionToDateTime"];

                        // A NULL name makes this cast throw, which ends the pass through the catch
                        // below.
                        string actionFilterName = (string)actionFilterDefinitionRow["ActionFilterName"];

                        //********************************
                        // First check time period
                        //********************************
                        if ((actionFromDateTime < DateTime.UtcNow) && (actionToDateTime > DateTime.UtcNow))
                        {
                            //********************************
                            //  Second check TLPP sources
                            //********************************
                            int eventTLPPNo = msg.EventTLPPNo;
                            // If the source-TLPP flag is NULL or false, any source passes;
                            // otherwise the row's single TLPP number must equal the event's.
                            // Example: flag true, ActionFilterBySourceTLPPs 3, event from TLPP 5,
                            // so the row is skipped.
                            bool actionFilterBySourceTLPPsActive = (!DBNull.Value.Equals(actionFilterDefinitionRow["ActionFilterBySourceTLPPsActive"])) ? (bool)actionFilterDefinitionRow["ActionFilterBySourceTLPPsActive"] : false;
                            int actionFilterBySourceTLPPs = DBNull.Value.Equals(actionFilterDefinitionRow["ActionFilterBySourceTLPPs"]) ? 0 : (int)actionFilterDefinitionRow["ActionFilterBySourceTLPPs"];
                            if (!actionFilterBySourceTLPPsActive || (actionFilterBySourceTLPPsActive && actionFilterBySourceTLPPs == eventTLPPNo))
                            {
                                // Counts the enabled detail slots, 0 to 4, which sizes the arrays
                                // below; these four columns are cast directly, so a NULL there
                                // throws.
                                int actionFilterRowRecordCount = 0;
                                if ((bool)actionFilterDefinitionRow["ActionFilterDetails1Active"]) { actionFilterRowRecordCount++; }
                                if ((bool)actionFilterDefinitionRow["ActionFilterDetails2Active"]) { actionFilterRowRecordCount++; }
                                if ((bool)actionFilterDefinitionRow["ActionFilterDetails3Active"]) { actionFilterRowRecordCount++; }
                                if ((bool)actionFilterDefinitionRow["ActionFilterDetails4Active"]) { actionFilterRowRecordCount++; }

                                //********************************
                                // Third check how the action filters are combined
                                //********************************
                                if (actionFilterRowRecordCount > 0)
                                {
                                    // One result per enabled slot and one AND/OR connector between
                                    // each consecutive pair, hence count minus one connectors.
                                    bool[] actionFilterDetailsRowActive = new bool[actionFilterRowRecordCount];
                                    bool[] actionFilterDetailsRowAndNorLastRow = new bool[actionFilterRowRecordCount - 1];
                                    int actionFilterDetailsRowsRowsPosition = 0;
                                    // Walks slots 1 to 4 in order and packs the enabled ones into
                                    // positions 0 to count-1. Example: slots 1 and 3 enabled gives
                                    // count 2; slot 1 fills result 0 and connector 0 from
                                    // ActionFilterDetailsAnd1, slot 3 fills result 1, and its own
                                    // connector is not stored because it is the last.
                                    for (int i = 0; i < 4; i++)
                                    {
                                        const string ACTIONFILTERDETAILACTIVENAME = "ActionFilterDetails";
                                        const string ACTIONFILTERDETAILANDNAME = "ActionFilterDetailsAnd";

                                        string stringI = Convert.ToString(i + 1);
                                        if ((bool)actionFilterDefinitionRow[ACTIONFILTERDETAILACTIVENAME + stringI + "Active"])
                                        {
                                            // A slot's connector links it to the next enabled
                                            // slot; NULL defaults to AND, stored as true.
                                            if (actionFilterDetailsRowsRowsPosition < actionFilterRowRecordCount - 1) { actionFilterDetailsRowAndNorLastRow[actionFilterDetailsRowsRowsPosition] = DBNull.Value.Equals(actionFilterDefinitionRow[ACTIONFILTERDETAILANDNAME + stringI]) ? true : (bool)actionFilterDefinitionRow[ACTIONFILTERDETAILANDNAME + stringI]; }

                                            // Blocks, polling every 50 ms with no timeout, until
                                            // FilterThreads.filterLangObjRunning is false before
                                            // running the filter.
                                            while (FilterThreads.filterLangObjRunning)
                                            {
                                                //*********************************************
                                                // sleeping so we are not using too much of CPU and resources
                                                //*********************************************
                                                System.Threading.Thread.Sleep(50);
                                            }
                                            // The ActionFilterDetailsN column holds the filter
                                            // record number, and NULL passes -1. msg goes by ref,
                                            // so whatever the runner leaves in it is what later
                                            // slots and do_action see.
                                            int actionFilterRecNo = (DBNull.Value.Equals(actionFilterDefinitionRow[ACTIONFILTERDETAILACTIVENAME + stringI])) ? -1 : (int)actionFilterDefinitionRow[ACTIONFILTERDETAILACTIVENAME + stringI];
                                            actionFilterDetailsRowActive[actionFilterDetailsRowsRowsPosition] = FilterThreads.runMessageAgainFilterObject(actionFilterRecNo, ref msg);

                                            // Advances only for enabled slots, keeping results and
                                            // connectors aligned.
                                            actionFilterDetailsRowsRowsPosition++;
                                        }
                                    }

                                    //********************************
                                    // forth check the combined filter result
                                    //********************************
                                    if (checkBooleanChain(actionFilterDetailsRowActive, actionFilterDetailsRowAndNorLastRow))
                                    {
                                        //*************************
                                        // do action
                                        //*************************
                                        int triggerdActionNo = DBNull.Value.Equals(actionFilterDefinitionRow["ActionTriggeredAction"]) ? -1 : (int)actionFilterDefinitionRow["ActionTriggeredAction"];
                                        // A NULL triggered action (-1) means nothing runs. Every
                                        // matching filter row fires its own action, so one event
                                        // can run several actions, and do_action's return value is
                                        // not used.
                                        if (triggerdActionNo != -1) { do_action(msg, triggerdActionNo, actionFilterName); }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Error in processEventsAgainstFilter_DoAction: " + e.Message);
            }
        }

        //*********************************
        // check boolean chain with and + or
        //*********************************
        private bool checkBooleanChain(bool[] filterReturns, bool[] filterAndOr)
        {
            // Folds left to right with no precedence: true means AND, false means OR, each applied
            // to the running result. Example: results [true, false, true] with connectors [AND,
            // OR] gives (true AND false) OR true = true. filterReturns must hold one more entry
            // than filterAndOr, which the caller's array sizes ensure.
            if (filterAndOr.Length > 0)
            {
                bool result = filterReturns[0];
                for (int i = 0; i < filterAndOr.Length; i++)
                {
                    // Because the fold is strictly sequential, A OR B AND C is evaluated as (A OR
                    // B) AND C, not A OR (B AND C).
                    if (filterAndOr[i]) { result &= filterReturns[i + 1]; }
                    else { result |= filterReturns[i + 1]; }
                }
                return result;
            }
            else
            {
                // With only one enabled slot there is no connector, and that slot's result alone
                // decides.
                return filterReturns[0];
            }
        }


        //***************************************************
        // action starter
        //***************************************************
        private bool do_action(DefinitionEventMessageList.EventMessageObject msg, int actionNr, string actionFilterName)
        {
            // Called outside the try because getActionRow catches its own errors and returns -1
            // for both not found and failure.
            int actionRow = getActionRow(actionNr);
            try
            {
                if (actionRow != -1)
                {
                    // Each flag column treats NULL as disabled.
                    bool actionActive = (!DBNull.Value.Equals(activeActions.Tables[0].Rows[actionRow]["ActionActive"])) ? (bool)activeActions.Tables[0].Rows[actionRow]["ActionActive"] : false;
                    bool actionSentEMailToUserActive = (!DBNull.Value.Equals(activeActions.Tables[0].Rows[actionRow]["ActionSentEMailToUserActive"])) ? (bool)activeActions.Tables[0].Rows[actionRow]["ActionSentEMailToUserActive"] : false;
                    bool actionStartProgamActive = (!DBNull.Value.Equals(activeActions.Tables[0].Rows[actionRow]["ActionStartProgamActive"])) ? (bool)activeActions.Tables[0].Rows[actionRow]["ActionStartProgamActive"] : false;
                    bool actionPlaySoundOverQVP6Active = (!DBNull.Value.Equals(activeActions.Tables[0].Rows[actionRow]["ActionPlaySoundOverQVP6Active"])) ? (bool)activeActions.Tables[0].Rows[actionRow]["ActionPlaySoundOverQVP6Active"] : false;
                    bool actionShowTextInQVP6Active = (!DBNull.Value.Equals(activeActions.Tables[0].Rows[actionRow]["ActionShowTextInQVP6Active"])) ? (bool)activeActions.Tables[0].Rows[actionRow]["ActionShowTextInQVP6Active"] : false;
                    bool actionSentSyslogMessageToActive = (!DBNull.Value.Equals(activeActions.Tables[0].Rows[actionRow]["ActionSentSyslogMessageToActive"])) ? (bool)activeActions.Tables[0].Rows[actionRow]["ActionSentSyslogMessageToActive"] : false;

                    // The method returns true whenever the row is found and active, even if no
                    // sub-action is enabled or a sub-action reports failure.
                    if (actionActive)
                    {
                        {
                            // A NULL ActionName makes this cast throw; the catch below then skips
                            // all sub-actions and returns false.
                            string actionName = (string)activeActions.Tables[0].Rows[actionRow]["ActionName"];
                            actionName = actionName.Trim(' ');
                            String facilityString = Common.FacilityToString(msg.EventFacility);
                            String severityString = Common.PrioToString(msg.EventLevel);
                            String hostName = msg.EventHostName;

                            // if send e-mail
                            if (actionSentEMailToUserActive)
                            {
                                // E-mail gets the facility and severity as name followed by "
                                // (Code=n)"; the other actions get only the names. A NULL
                                // recipient column passes an empty string.
                                ActionExecute.actionSentEMailToUser(actionName, actionFilterName,
                                    Common.FacilityToString(msg.EventFacility) + " (Code=" + msg.EventFacility + ")",
                                    Common.PrioToString(msg.EventLevel) + " (Code=" + msg.EventLevel + ")",
                                    hostName, msg.EventMessage,
                                    DBNull.Value.Equals(activeActions.Tables[0].Rows[actionRow]["ActionSentEMailToUser"]) ? "" : (string)activeActions.Tables[0].Rows[actionRow]["ActionSentEMailToUser"]);
                            }
                            // if start progam
                            if (actionStartProgamActive)
                            {
                                // A NULL program column passes an empty string; no result is
                                // checked here.
                                ActionExecute.actionStartProgam(facilityString, severityString, hostName, msg.EventMessage,
                                    DBNull.Value.Equals(activeActions.Tables[0].Rows[actionRow]["ActionStartProgam"]) ? "" : (string)activeActions.Tables[0].Rows[actionRow]["ActionStartProgam"]);
                            }
                            // if play sound on QVP6
                            if (actionPlaySoundOverQVP6Active)
                            {
                                // A NULL sound column passes 0. A false return is only logged, and
                                // the remaining actions still run.
                                if (!ActionExecute.actionPlaySoundOverQVP6(facilityString, severityString, hostName, msg.EventMessage,
                                    DBNull.Value.Equals(activeActions.Tables[0].Rows[actionRow]["ActionPlaySoundOverQVP6"]) ? 0 : (int)activeActions.Tables[0].Rows[actionRow]["ActionPlaySoundOverQVP6"]))
                                {
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Error executing action " + actionName + " at creating QVP6 (Sound) entry.");
                                }
                            }
                            // if show text on QVP6
                            if (actionShowTextInQVP6Active)
                            {
                                // A NULL text column passes an empty string; failure is logged and
                                // processing continues.
                                if (!ActionExecute.actionShowTextInQVP6(facilityString, severityString, hostName, msg.EventMessage,
                                    DBNull.Value.Equals(activeActions.Tables[0].Rows[actionRow]["ActionShowTextInQVP6"]) ? "" : (string)activeActions.Tables[0].Rows[actionRow]["ActionShowTextInQVP6"]))
                                {
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Error executing action " + actionName + " at creating QVP6 (Text) entry.");
                                }
                            }
                            // if send SysLog messages
                            if (actionSentSyslogMessageToActive)
                            {
                                // Syslog forwarding receives the raw numeric facility and level
                                // rather than their names.
                                ActionExecute.actionSentSyslogMessageTo(msg.EventFacility, msg.EventLevel, hostName, msg.EventMessage,
                                     DBNull.Value.Equals(activeActions.Tables[0].Rows[actionRow]["ActionSentSyslogMessage"]) ? "" : (string)activeActions.Tables[0].Rows[actionRow]["ActionSentSyslogMessage"]);
                            }
                        }

                        // action performed
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception in one sub-action skips all that follow it for this event.
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Error in do_action: " + e.Message);
            }
            
            // action not performed
            return false;
        }


        //********************************************
        // get action DB row
        //********************************************
        private int getActionRow(int actionNr)
        {
            // Linear scan by ActionID; the first match wins, so a duplicate ID resolves to the
            // earliest row. Returns the row index, or -1 when nothing matches or an error occurs.
            try
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.Action, "Looking for action row for action nr. " + actionNr);

                if (activeActions.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < activeActions.Tables[0].Rows.Count; i++)
                    {
                        // Rows with a NULL ActionID get -1 and are skipped, so an actionNr of -1
                        // never matches.
                        int actionRowRecordNo = DBNull.Value.Equals(activeActions.Tables[0].Rows[i]["ActionID"]) ? -1 : (int)activeActions.Tables[0].Rows[i]["ActionID"];

                        if ((actionRowRecordNo != -1) && (actionRowRecordNo == actionNr))
                        {
                            // A NULL ActionName here throws, the catch returns -1, and the action
                            // is skipped.
                            string actionName = (string)activeActions.Tables[0].Rows[i]["ActionName"];
                            actionName = actionName.Trim(' ');
                            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.Action, "Found action row for action filter: Row-no.: " + i + " Action name: " + actionName);
                            return i;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Action, "Error in getActionRow: " + e.Message);
            }
            
            // no row found
            return -1;
        }
	}
}
