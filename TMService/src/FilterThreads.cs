/*
 * Keeps up to 128 filter programs loaded from the FilterDetails table and runs event records
 * through them. checkFilterUpdateNeededAndStart reads the newest FilterLastChange and calls
 * setupFilterObjects when it is later than the last rebuild. setupFilterObjects refills the
 * FilterLanguage array and an index from slot number to filter id. runMessageAgainFilterObject
 * finds the slot for a filter id, copies the record in, runs it and copies the result back. A lock
 * on the array keeps rebuilds and runs apart, together with two flags that each side polls every
 * 50 ms before taking the lock.
 */
using System;
using System.Data;

namespace TMService
{
    using FilterLanguage;

    class FilterThreads
    {
        /// <summary>
        /// Because lastFilterUpdate starts at DateTime.MinValue, the first call that finds any row
        /// always rebuilds. Later calls rebuild only when a row changed after the previous rebuild
        /// began. A failed query is logged and counted in ErrorCountStoringEventsInDB, and the
        /// running filters stay as they are.
        /// </summary>
        static public void checkFilterUpdateNeededAndStart()
        {
            string DBCommand = "SELECT TOP (1) FilterLastChange FROM FilterDetails ORDER BY FilterLastChange DESC ";
            try
            {
                FilterSets = Common.FillDataSet(DBCommand);
                if (FilterSets != null)
                {
                    if (FilterSets.Tables[0].Rows.Count > 0)
                    {
                        DateTime lastFilterChange = (DateTime)FilterSets.Tables[0].Rows[0]["FilterLastChange"]; 
                        if (lastFilterUpdate.CompareTo(lastFilterChange) < 0) //retrieved filter definition is newer than the ones ran
                        {
                             Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.FilterThreads, "Filter definition updates needed and started.");
                             setupFilterObjects();
                        }
                    }
                    else
                    {
                         Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.FilterThreads, "Warning, no filter update retrieved, trying again.");
                    }
                }
            }
            catch (Exception errExp) //db trouble
            {
                     AppProperties.ErrorCountStoringEventsInDB++;
                     Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.FilterThreads, "Error comparing filter definition FilterLastChange against the running set! " + errExp.ToString());
            }
        }

        /// <summary>
        /// Result of the latest query by either method, overwritten on each call.
        /// </summary>
        static private DataSet FilterSets;
        /// <summary>
        /// UTC time the last rebuild started, compared against FilterLastChange values read from
        /// the database.
        /// </summary>
        static private DateTime lastFilterUpdate;

        /// <summary>
        /// Rebuilds the filter set. It first waits until no run has filterLangObjRunning set, then
        /// holds the array lock and sets filterLangObjUpdate so new runs wait. If the query returns
        /// no rows, nothing is reset and the previous filters stay in use.
        /// </summary>
        static public void setupFilterObjects()
        {
            while (filterLangObjRunning) System.Threading.Thread.Sleep(50);
            lock (FilterLangObj)
            {
                filterLangObjUpdate = true;
                try
                {
                    string DBCommand = "SELECT FilterDetailsID, FilterDetailsName, FilterProgCode, FilterLastChange FROM FilterDetails";
                    FilterSets = Common.FillDataSet(DBCommand);
                    if (FilterSets.Tables[0].Rows.Count >= 1) 
                    {
                        FilterLangObj.Initialize();
                        FilterLangObjPointer = 0;
                        filterIDIndex = new System.Collections.SortedList(); //cleans also the index
                        filterIDIndex.Clear();
                        lastFilterUpdate = DateTime.UtcNow;
                        int myFilterDefID;
                        string myName;
                        string myProgCode;
                        foreach (DataRow myTableRow in FilterSets.Tables[0].Rows)
                        {
                            myFilterDefID = (Convert.IsDBNull(myTableRow["FilterDetailsID"])) ? -1 : (Int32)myTableRow["FilterDetailsID"];
                            myName = (Convert.IsDBNull(myTableRow["FilterDetailsName"])) ? "" : (String)myTableRow["FilterDetailsName"];
                            myProgCode = (Convert.IsDBNull(myTableRow["FilterProgCode"])) ? "" : (String)myTableRow["FilterProgCode"];
                            myName = myName.Trim(' ');
                            myProgCode = myProgCode.Trim(' ');						
                            // Rows with blank program code take no slot, so slot numbers run 0, 1,
                            // 2 over coded rows only and can differ from row positions. A 129th
                            // coded row would index past the array; the catch below handles that,
                            // and the earlier slots stay loaded.
                            if (myProgCode.Length > 0) //found a filter, save the thing to an object
                            {
                                filterIDIndex.Add(FilterLangObjPointer, myFilterDefID);
                                FilterLangObj[FilterLangObjPointer] = new FilterLanguage();
                                FilterLangObj[FilterLangObjPointer].programCode = myProgCode;
                                if (FilterLangObj[FilterLangObjPointer].PreProcessMain()) 
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TMModuleNames.FilterThreads, "Filter \"" + myName + "\", \"" + myFilterDefID + "\" with ID " + FilterLangObjPointer + " Object started.");
                                else
                                {
                                    // A program that fails pre-processing is replaced by an empty
                                    // one and pre-processed again, and it still keeps its slot and
                                    // id.
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.FilterThreads, "Filter \"" + myName + "\", no. \"" + myFilterDefID + "\" with ID " + FilterLangObjPointer + " contain(s) syntax error(s) and did not pass the language pre-process! Inserting a blank filter code for passing all!");
                                    FilterLangObj[FilterLangObjPointer].programCode = "";
                                    FilterLangObj[FilterLangObjPointer].PreProcessMain();
                                }
                                ++FilterLangObjPointer;
                            }
                        }
                    }
                }
                catch (Exception errExp)
                {
                         AppProperties.ErrorCountStoringEventsInDB++;
                         Logging.logMessage(Logging.SyslogSeverityTypes.Alert, Logging.TMModuleNames.FilterThreads, "Error in starting FilterLanguageObjects! " + errExp.ToString());
                }
                // Cleared after the catch, so a failed rebuild does not leave runs waiting
                // forever.
                filterLangObjUpdate = false;
            }
        }
        
        /// <summary>
        /// Fixed room for 128 filters; the last rebuild fills slots 0 to FilterLangObjPointer-1.
        /// </summary>
        static private FilterLanguage[] FilterLangObj = new FilterLanguage[128]; 
        static private int FilterLangObjPointer = 0;
        /// <summary>
        /// Maps slot number (key) to FilterDetailsID (value). Because the keys are 0 to n-1, a
        /// value's position in the sorted list equals its slot.
        /// </summary>
        static private System.Collections.SortedList filterIDIndex = new System.Collections.SortedList();
        static public bool filterLangObjUpdate = false;
        static public bool filterLangObjRunning = false;


        /// <summary>
        /// Runs the filter with the given id on msg and returns its Process result. IndexOfValue
        /// finds the first slot holding that id. For example, rows with ids 7 (blank code), 9 and
        /// 12 give slots 0→9 and 1→12, so id 12 runs FilterLangObj[1]. An unknown id or any
        /// exception is logged and returns true.
        /// </summary>
        static public bool runMessageAgainFilterObject(int FilterDefId, ref DefinitionEventMessageList.EventMessageObject msg)
        {
            while (filterLangObjUpdate) System.Threading.Thread.Sleep(50);
            lock (FilterLangObj)
            {
                filterLangObjRunning = true;
                try
                {
                    int myIndex = filterIDIndex.IndexOfValue(FilterDefId);
                    if (myIndex != -1)
                    {
                        // Records move between objects through the ToString and FromStringToMsg
                        // text form. Tabs in text become spaces and dates lose sub-millisecond
                        // ticks, both on the way in and again on the way back.
                        FilterLangObj[myIndex].msg.FromStringToMsg(msg.ToString());
                        bool retBool;
                        retBool = FilterLangObj[myIndex].Process();
                        // Copies the filter's possibly changed record back into the caller's
                        // object.
                        msg.FromStringToMsg(FilterLangObj[myIndex].msg.ToString());
                        filterLangObjRunning = false;
                        return retBool;
                    }
                    else
                        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.FilterThreads, "Can not find filter object to run! Will message pass!");
                }
                catch (Exception errExp)
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.FilterThreads, "Error in run filter against a message. Message passed! " + errExp.ToString());
                }
                filterLangObjRunning = false;
                return true;
            }

        }



    }
}
