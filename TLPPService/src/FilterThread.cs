/*
 * Runs a worker loop that takes events from the shared incoming buffer, checks them against the
 * configured filter definitions and moves those that pass to the outgoing buffer.
 * setupFilterObjects compiles each definition's program code into a FilterLanguage object held in
 * static slots. If it has not run, each message passes unfiltered with an error logged. For each
 * message, runMessageAgainFilterObject runs one definition's program, and checkBooleanChain
 * combines all results using the per-definition AND/OR flags. Two static flags make a rebuild and
 * a running filter wait for each other, since both use the same static slots.
 */
using System;
using System.Collections;

namespace TLPPService
{
    using FilterLanguage;

    /// <summary>
    /// Instances run the loop, but the filter objects and the two handoff flags are static, so all
    /// instances share one filter set.
    /// </summary>
    class FilterThread
    {
        /// <summary>
        /// Set while a filter program runs; setupFilterObjects waits for it to clear before
        /// replacing the filter objects.
        /// </summary>
        static public bool jobExecutingEventFilter = false;
        /// <summary>
        /// Set while setupFilterObjects rebuilds the filter objects; runMessageAgainFilterObject
        /// waits for it to clear before using them.
        /// </summary>
        static public bool filterLangObjUpdate = false;
        public bool isRunningThreadEventFilter = false;
        /// <summary>
        /// Checked once per loop pass; setting it ends startThreadFilterLoop after the current
        /// message, and isRunningThreadEventFilter then turns false.
        /// </summary>
        public bool StopThreadEventFilter = false;
        public String EventFilterCommand = "";
        /// <summary>
        /// Counts consecutive attempts to pass a message while the outgoing buffer is full; any
        /// successful add resets it to zero.
        /// </summary>
        private short outgoingEventBufferOverflowCount;

        //------------------------------For Event Programming Filter-------------------------------------
        private static FilterLanguage[] FilterLangObj = new FilterLanguage[8];
        /// <summary>
        /// Number of filled slots in FilterLangObj, which holds objects only for definitions with
        /// non-empty code, packed from slot 0. The array has eight slots, so a ninth such
        /// definition throws during setup and the catch there logs it.
        /// </summary>
        private static int FilterLangObjPointer = 0;
        /// <summary>
        /// Maps slot number (key) to definition index (value); if definitions 0 and 2 have code and
        /// 1 is empty, it holds {0: 0, 1: 2}.
        /// </summary>
        private static SortedList filterIDIndex = new SortedList();

        //------------------------------------------------------------------------------------
        public void startThreadFilterLoop()
        {
            bool passesFilter = true;
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.FilterThreads, "Detailed event filter thread started ...");

            isRunningThreadEventFilter = true;
            while (!StopThreadEventFilter)
            {
                if (TLPPProperties.IncomingEventBuffer.Count != 0)
                {
                    try
                    {
                        DefinitionEventMessageList.EventMessageObject msg = TLPPProperties.IncomingEventBuffer.GetMessage();

                        passesFilter = true;
                        // With no definitions configured, every message passes.
                        if (TLPPProperties.TLPPFilterDetailsObject.Length > 0)
                        {
                            bool[] FilterReturnObject = new bool[TLPPProperties.TLPPFilterDetailsObject.Length];
                            // One connector per adjacent pair: the AND flag of definition i joins
                            // results i and i+1, so the last definition's flag is never read.
                            bool[] FilterAndOR = new bool[TLPPProperties.TLPPFilterDetailsObject.Length - 1];
                            for (int i = 0; i < TLPPProperties.TLPPFilterDetailsObject.Length; i++)
                            {
                                // msg is passed by reference, so a filter program may replace the
                                // message that later definitions see and that is forwarded.
                                FilterReturnObject[i] = runMessageAgainFilterObject(i, ref msg);
                                if (i < (TLPPProperties.TLPPFilterDetailsObject.Length - 1))
                                {
                                    FilterAndOR[i] = TLPPProperties.TLPPFilterDetailsObject[i].FilterDetailsAnd;
                                }
                            }
                            passesFilter = checkBooleanChain(FilterReturnObject, FilterAndOR);
                        }

                        if (passesFilter)
                        {
                            // The outgoing buffer is capped at 16384 messages; at or above that,
                            // this message is not added.
                            if (TLPPProperties.OutgoingEventBuffer.Count < 16384)
                            {
                                TLPPProperties.OutgoingEventBuffer.AddMessage(msg);
                                outgoingEventBufferOverflowCount = 0;
                            }
                            else
                            {
                                outgoingEventBufferOverflowCount++;
                                // Only the first consecutive overflow is logged; the second to
                                // ninth each sleep 500 ms, and from the tenth on each overflow
                                // sets rescue mode, sleeps 1 s and requests run level 0.
                                if (outgoingEventBufferOverflowCount == 1)
                                {
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.FilterThreads, "Error, outgoing message buffer overflow (presently " + 16384 + " events cached). No able to proceed. Dropping events! Closing receiver thread(s)!");
                                }
                                else if (outgoingEventBufferOverflowCount >= 10)
                                {
                                    TLPPProperties.eventRescueMode = true;
                                    System.Threading.Thread.Sleep(1000);
                                    TLPP.requestedRunLevelDown(0);
                                }
                                else
                                {
                                    System.Threading.Thread.Sleep(500);
                                }
                            }
                        }
                        else
                        {
                            // Messages rejected by the filters count toward the dropped-events
                            // statistic.
                            TLPPProperties.TLPPStatictics.TLPPEventsDroppedLastMin += 1;
                        }

                    }
                    catch (Exception exp)
                    {
                        Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TLPPModuleNames.FilterThreads, "Problem to apply filter to one message, will try again. " + exp.ToString());
                        // Pauses 1 s after a failure so a repeating error does not spin the loop
                        // at full speed.
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                else
                {
                    // Polls every 25 ms while the incoming buffer is empty.
                    System.Threading.Thread.Sleep(25);
                }
            }
            isRunningThreadEventFilter = false;
        }
        //--------------------------------------------------------------------------------
        public bool runMessageAgainFilterObject(int FilterDefId, ref DefinitionEventMessageList.EventMessageObject msg)
        {
            // Busy-waits in 10 ms steps while setupFilterObjects replaces the filter objects.
            while (filterLangObjUpdate)
            {
                System.Threading.Thread.Sleep(10);
            }

            jobExecutingEventFilter = true;
            try
            {
                // IndexOfValue returns the list position of the definition index; the keys are
                // slots 0..n-1 added in order, so that position equals the slot. With {0: 0, 1:
                // 2}, definition 2 gives position 1 and so FilterLangObj[1].
                int filterObjIndex = filterIDIndex.IndexOfValue(FilterDefId);
                if (filterObjIndex != -1)
                {
                    FilterLangObj[filterObjIndex].msg = msg;
                    bool result = FilterLangObj[filterObjIndex].Process();
                    // Copies back the message as the filter program left it, which reaches the
                    // caller through ref.
                    msg = FilterLangObj[filterObjIndex].msg;

                    jobExecutingEventFilter = false;
                    return result;
                }

                // A definition with no slot (empty program code, or filters not set up) lets the
                // message pass.
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.FilterThreads, "Can not find filter object to run! Will message pass without filtering!");
                jobExecutingEventFilter = false;
                return true;

            }
            catch (Exception exp)
            {
                // A failing filter program also lets the message pass, so an error in this method
                // does not drop the event.
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.FilterThreads, "Error in runMessageAgainFilterObject, " + exp.ToString());
                jobExecutingEventFilter = false;
                return true;
            }
        }
        //--------------------------------------------------------------------------------
        static public void setupFilterObjects()
        {
            try
            {
                // Waits for a running filter call to finish, then blocks new calls through
                // filterLangObjUpdate until the rebuild ends.
                while (jobExecutingEventFilter)
                {
                    System.Threading.Thread.Sleep(10);
                }
                FilterThread.filterLangObjUpdate = true;

                FilterLangObj.Initialize();

                FilterLangObjPointer = 0;
                filterIDIndex = new SortedList();
                filterIDIndex.Clear();

                int filterDefIndex = 0;
                foreach (Messages.FilterDetailsObject fdo in TLPPProperties.TLPPFilterDetailsObject)
                {
                    // The definition index counts every definition, including those skipped for
                    // empty code, so it matches the index startThreadFilterLoop passes in.
                    int curFilterIDIndex = filterDefIndex++;
                    String curFilterName = fdo.FilterDetailsName.Trim(' ');
                    // Only spaces are trimmed, so code made only of tabs or newlines still counts
                    // as non-empty.
                    String curFilterCode = fdo.FilterProgCode.Trim(' ');

                    if (curFilterCode.Length > 0)
                    {

                        // Slots are added in ascending order, which the position lookup in
                        // runMessageAgainFilterObject depends on.
                        filterIDIndex.Add(FilterLangObjPointer, curFilterIDIndex);
                        FilterLangObj[FilterLangObjPointer] = new FilterLanguage();
                        FilterLangObj[FilterLangObjPointer].programCode = curFilterCode;

                        if (FilterLangObj[FilterLangObjPointer].PreProcessMain())
                        {
                            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.FilterThreads, "Filter \"" + curFilterName + "\", \"" + curFilterIDIndex.ToString() + "\" with ID " + FilterLangObjPointer.ToString() + " Object started.");
                        }
                        else
                        {
                            Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.FilterThreads, "Filter \"" + curFilterName + "\", no. \"" + curFilterIDIndex.ToString() + "\" with ID " + FilterLangObjPointer.ToString() + " contain(s) syntax error(s) and did not pass the language pre-process! Inserting a blank filter code for passing everything!");
                            // A program that fails pre-processing is recompiled with empty code,
                            // so the definition still has a filter object in its slot.
                            FilterLangObj[FilterLangObjPointer].programCode = "";
                            FilterLangObj[FilterLangObjPointer].PreProcessMain();
                        }
                        FilterLangObjPointer++;
                    }
                }
            }
            catch (Exception exp)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.FilterThreads, "Error in starting FilterLanguageObjects! " + exp.ToString());
            }
            // Cleared after the try, so an exception during setup still releases waiting filter
            // calls, which then use whichever objects were built before the failure.
            FilterThread.filterLangObjUpdate = false;
        }
        //--------------------------------------------------------------------------
        private bool checkBooleanChain(bool[] filterReturns, bool[] filterAndOr)
        {
            // Combines left to right with no precedence between AND and OR: results [true, false,
            // true] with flags [AND, OR] give (true AND false) OR true = true.
            if (filterAndOr.Length > 0)
            {
                bool rVal = filterReturns[0];
                for (int i = 0; i < filterAndOr.Length; i++)
                {
                    if (filterAndOr[i])
                    {
                        rVal = rVal && filterReturns[i + 1];
                    }
                    else
                    {
                        rVal = rVal || filterReturns[i + 1];
                    }
                }
                return rVal;
            }
            else
            {
                // A single definition has no connector, so its own result decides.
                return filterReturns[0];
            }
        }
        //--------------------------------------------------------------------------
    }
}
