/*
 * Maintains the QVP6 table: PurgeQVPEntries deletes entries that are acknowledged or older than
 * seven days, and sendMessageDirectToQVP6 inserts a new unacknowledged entry stamped with the
 * current UTC time. Each method opens its own connection and logs failures instead of throwing
 * them.
 */
using System;
using System.ServiceProcess;
using System.Data;
using System.Data.SqlClient;


namespace DBMaintenance
{
    class MaintenanceQVP
    {
        public static void PurgeQVPEntries()
        {

            DateTime TimeStampPast;
            TimeSpan timeSpan;
            // The age limit for purging; entries whose QVP6InfoDate is older than now minus seven
            // days are deleted.
            timeSpan = new TimeSpan(7, 0, 0, 0); // 7 day + 0 hours + 0 minutes + 0 seconds

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceQVP, "Start purging QVP entries older then 7 days.");

            String DbCommand;

            // Conditions are joined with OR, so acknowledged entries are removed whatever their
            // age, and old entries whatever their state.
            DbCommand = "DELETE FROM QVP6 WHERE (QVP6Acknowlege = 'true') " +
                        " OR (QVP6InfoDate < @sDate)";


            try
            {
                SqlConnection myConnection;
                using (myConnection = new SqlConnection(AppProperties.ConnectionString))
                {

                    myConnection.Open();


                    SqlCommand Command;
                    // The cutoff uses UTC, like the timestamps written by sendMessageDirectToQVP6.
                    TimeStampPast = DateTime.UtcNow.Subtract(timeSpan);

                    Command = new SqlCommand(DbCommand, myConnection);
                    Command.Parameters.Add("@sDate", SqlDbType.DateTime).Value = TimeStampPast;
                    Command.CommandTimeout = 3600; // 60 Minutes
                    Command.ExecuteNonQuery();
                }
                
            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceQVP, "Error deleting old QVP6 entries: - " + ex.Message);
            }

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceQVP, "Finished purging QVP entries older then 7 days.");
        }





        /// <summary>
        /// Inserts Note into QVP6 as a new entry with the current UTC time, acknowledged set to
        /// false and sound set to 0. Failures are logged, not reported back. The length check runs
        /// before the try, so a null Note raises an exception to the caller.
        /// </summary>
        public static void sendMessageDirectToQVP6(string Note)
        {

            string noteToWriteInDB = Note;

            // Text longer than 2045 characters is cut to 2045 plus "...", which is exactly 2048
            // and matches the NVarChar(2048) parameter below.
            if (noteToWriteInDB.Length > 2045)
            {
                // Message is to long, cut it short!
                noteToWriteInDB = noteToWriteInDB.Substring(0, 2045) + "...";
            }

            // write new QVP6 entry to database QVP-Table
            try
            {
                String DbCommand;
                SqlConnection myConnection;


                DbCommand = "INSERT INTO QVP6 (QVP6InfoDate, QVP6Acknowlege, QVP6Info, QVP6Sound)" +
                    " VALUES (@QVP6InfoDate, 'false', @QVP6Info, '0')";

                using (myConnection = new SqlConnection())
                {
                    myConnection.ConnectionString = AppProperties.ConnectionString;
                    myConnection.Open();
                    SqlCommand Cmd;
                    Cmd = new SqlCommand(DbCommand, myConnection);
                    Cmd.Parameters.Add("@QVP6InfoDate", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    Cmd.Parameters.Add("@QVP6Info", SqlDbType.NVarChar, 2048).Value = noteToWriteInDB;

                    // The affected row count is not checked; the method returns nothing either
                    // way.
                    Cmd.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error,
                    Logging.DBMModuleNames.MaintenanceQVP,
                    "Error writting a new QVP6 entry (senMessageDirectToQVP6): " + ex.Message);
            }


        }




    }
}
