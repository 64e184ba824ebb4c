/*
 * Loads the maintenance settings from the record with DBMID '1' in the DBMaintanance table into
 * the static AppProperties fields, and can copy those same fields into the registry under
 * SOFTWARE\DalleTra\DBMaintenance. The service calls readProperiesFromDB during its run level 1
 * step and calls writeProperiesToRegistry right after a successful read, so the registry copy
 * reflects the last values read. If the read throws, the error is logged and
 * DBMaintenance.requestedRunLevelDown(0) asks the service to fall back to level 0, from which its
 * main loop later climbs and reads again.
 */
using System;
using System.Data;
namespace DBMaintenance
{
    /// <summary>
    /// Holds no instance state: both methods are static and exchange data only through
    /// AppProperties.
    /// </summary>
    class DBMConfig
    {
        /// <summary>
        /// The three keys nest: BASEKEYCOMPANY is BASEKEYGROUP plus the DalleTra subkey that
        /// writeProperiesToRegistry ensures first, and BASEREGISTRY adds the DBMaintenance subkey
        /// it ensures second.
        /// </summary>
        private const string BASEKEYGROUP = "SOFTWARE";
        private const string BASEKEYCOMPANY = "SOFTWARE\\DalleTra";
        private const string BASEREGISTRY = "SOFTWARE\\DalleTra\\DBMaintenance";

        /// <summary>
        /// fills data set, reads all values from the db-table "DBMaintanance" and returns them.
        /// </summary>
        public static bool readProperiesFromDB()
        {
            DataSet dsEvents = new DataSet();
            // testpoint counts how far the copying got, so the number appended to the exception
            // message narrows down the failing field. 0 means the query, table access or
            // DBMConfigUpdated failed. 1 means DBMDailyPurgeTime failed. 2 means a field from the
            // purge ages through DBMPurgeAccordingEventDeletionDate failed. 3 means a later flag
            // or the export path test failed.
            int testpoint = 0;

            try
            {

                string strSql = "SELECT * FROM DBMaintanance WHERE DBMID = '1' ";
                dsEvents = Common.FillDataSet(strSql);

                // An empty result is treated as a missing configuration record. The else branch
                // logs it and returns false without requesting a run level drop, so goUpToRunLevel
                // simply tries level 1 again.
                if (dsEvents.Tables[0].Rows.Count > 0)
                {
                    // read new
                    AppProperties.DBMConfigUpdated = (DateTime)dsEvents.Tables[0].Rows[0]["DBMConfigUpdated"];
                    testpoint++;
                    AppProperties.DBMDailyPurgeTime = (string)dsEvents.Tables[0].Rows[0]["DBMDailyPurgeTime"];
                    testpoint++;
                    // These casts unbox the column values directly, so each column must arrive
                    // boxed as exactly the named type. A DBNull, or a number boxed as another
                    // integer type, throws InvalidCastException and ends in the catch below.
                    AppProperties.DBMPurgeEventsEmergOlderThan = (short)dsEvents.Tables[0].Rows[0]["DBMPurgeEventsEmergOlderThan"];
                    AppProperties.DBMPurgeEventsAlertOlderThan = (short)dsEvents.Tables[0].Rows[0]["DBMPurgeEventsAlertOlderThan"];
                    AppProperties.DBMPurgeEventsCriticalOlderThan = (short)dsEvents.Tables[0].Rows[0]["DBMPurgeEventsCriticalOlderThan"];
                    AppProperties.DBMPurgeEventsErrorOlderThan = (short)dsEvents.Tables[0].Rows[0]["DBMPurgeEventsErrorOlderThan"];
                    AppProperties.DBMPurgeEventsWarningOlderThan = (short)dsEvents.Tables[0].Rows[0]["DBMPurgeEventsWarningOlderThan"];
                    AppProperties.DBMPurgeEventsNoticeOlderThan = (short)dsEvents.Tables[0].Rows[0]["DBMPurgeEventsNoticeOlderThan"];
                    AppProperties.DBMPurgeEventsInfoOlderThan = (short)dsEvents.Tables[0].Rows[0]["DBMPurgeEventsInfoOlderThan"];
                    AppProperties.DBMPurgeEventsDebugOlderThan = (short)dsEvents.Tables[0].Rows[0]["DBMPurgeEventsDebugOlderThan"];

                    // Only the two text fields tolerate NULL; they become empty strings instead of
                    // throwing.
                    AppProperties.DBMExportToTXTPath = Convert.IsDBNull(dsEvents.Tables[0].Rows[0]["DBMExportToTXTPath"]) ? "" : (string)dsEvents.Tables[0].Rows[0]["DBMExportToTXTPath"];
                    AppProperties.DBMExportToTxtStartProgramName = Convert.IsDBNull(dsEvents.Tables[0].Rows[0]["DBMExportToTxtStartProgramName"]) ? "" : (string)dsEvents.Tables[0].Rows[0]["DBMExportToTxtStartProgramName"];
                    AppProperties.DBMEPurgeHostsEntriesOlderThen = (short)dsEvents.Tables[0].Rows[0]["DBMEPurgeHostsEntriesOlderThen"];

                    AppProperties.DBMPurgeAccordingEventDeletionDate = (bool)dsEvents.Tables[0].Rows[0]["DBMPurgeAccordingEventDeletionDate"];
                    testpoint++;
                    AppProperties.DBMPurgeAccordingDBMConfig = (bool)dsEvents.Tables[0].Rows[0]["DBMPurgeAccordingDBMConfig"];
                    AppProperties.DBMExportToTxtPastDay = (bool)dsEvents.Tables[0].Rows[0]["DBMExportToTxtPastDay"];
                    AppProperties.DBMExportToTxtPastMonth = (bool)dsEvents.Tables[0].Rows[0]["DBMExportToTxtPastMonth"];
                    AppProperties.DBMExportToTxtPastYear = (bool)dsEvents.Tables[0].Rows[0]["DBMExportToTxtPastYear"];
                    AppProperties.DBMExportToTxtDeleteAfterExport = (bool)dsEvents.Tables[0].Rows[0]["DBMExportToTxtDeleteAfterExport"];
                    AppProperties.DBMExportToTxtStartProgramAfterExport = (bool)dsEvents.Tables[0].Rows[0]["DBMExportToTxtStartProgramAfterExport"];
                    
                    // check if new export path settings are set
                    if (AppProperties.DBMConfigUpdated.CompareTo(AppProperties.lastTXTFilePathCheck) != 0)
                    {
                        // testmode for new setting, create extraDir if not available
                        MaintenanceEventsExport.TestExportToFilePath();
                    }
                    
                    // true is returned only after the export path test. That test runs when
                    // DBMConfigUpdated differs in either direction from lastTXTFilePathCheck,
                    // which DBMaintananceStart sets to the UTC start time.
                    return true;
                }
                else
                {
                    // Unlike the catch below, this branch requests no run level change, so the
                    // caller's level 1 step is retried after its 100 ms pause.
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.DBConfig, "Error reading properties from DB: - no table \"DBMaintanance\" or record 1 missing!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a cast failure or a missing table, requests a drop to
                // level 0. The main loop performs that drop, clears the request and climbs again
                // after its 60 s wait, so a bad record is re-read about once a minute.
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.DBConfig, "Error reading properties from DB: - DB access error! " + ex.Message + " ==> " + testpoint.ToString());
                DBMaintenance.requestedRunLevelDown(0);
                return false;
            }
        }

        /// <summary>
        /// writes Properties from AppProperties on to Registry
        /// </summary>
        public static void writeProperiesToRegistry()
        {
            // The registry copy is written only when the event-log debug level is above 4, which
            // means 5 to 7 given the 3-bit mask applied when the config file is read. The && chain
            // short-circuits: the company key is ensured before its DBMaintenance subkey, and
            // nothing is written if either check returns false.
            if (AppProperties.DebugLevelToEventLog > 4
                && RegistryOperation.testIfKeyExistsAndCreate(BASEKEYGROUP, "DalleTra")
                && RegistryOperation.testIfKeyExistsAndCreate(BASEKEYCOMPANY, "DBMaintenance"))
            {

                // DateTime and bool values are turned into strings with Convert.ToString, which
                // formats the date in the current culture. The short values further down are
                // passed to SendToRegistryKey as they are.
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMConfigUpdated", Convert.ToString(AppProperties.DBMConfigUpdated));
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMDailyPurgeTime", AppProperties.DBMDailyPurgeTime);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMPurgeAccordingEventDeletionDate", Convert.ToString(AppProperties.DBMPurgeAccordingEventDeletionDate));
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMPurgeAccordingDBMConfig", Convert.ToString(AppProperties.DBMPurgeAccordingDBMConfig));

                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMPurgeEventsEmergOlderThan", AppProperties.DBMPurgeEventsEmergOlderThan);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMPurgeEventsAlertOlderThan", AppProperties.DBMPurgeEventsAlertOlderThan);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMPurgeEventsCriticalOlderThan", AppProperties.DBMPurgeEventsCriticalOlderThan);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMPurgeEventsErrorOlderThan", AppProperties.DBMPurgeEventsErrorOlderThan);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMPurgeEventsWarningOlderThan", AppProperties.DBMPurgeEventsWarningOlderThan);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMPurgeEventsNoticeOlderThan", AppProperties.DBMPurgeEventsNoticeOlderThan);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMPurgeEventsInfoOlderThan", AppProperties.DBMPurgeEventsInfoOlderThan);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMPurgeEventsDebugOlderThan", AppProperties.DBMPurgeEventsDebugOlderThan);

                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMExportToTxtPastDay",  Convert.ToString(AppProperties.DBMExportToTxtPastDay));
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMExportToTxtPastMonth", Convert.ToString(AppProperties.DBMExportToTxtPastMonth));
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMExportToTxtPastYear",  Convert.ToString(AppProperties.DBMExportToTxtPastYear));

                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMExportToTXTPath", AppProperties.DBMExportToTXTPath);

                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMExportToTxtDeleteAfterExport", Convert.ToString(AppProperties.DBMExportToTxtDeleteAfterExport));
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMExportToTxtStartProgramAfterExport", Convert.ToString(AppProperties.DBMExportToTxtStartProgramAfterExport));
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMExportToTxtStartProgramName", AppProperties.DBMExportToTxtStartProgramName);

                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DBMEPurgeHostsEntriesOlderThen", AppProperties.DBMEPurgeHostsEntriesOlderThen);
            }
        }
    }
}
