using System;
using System.Data;
using System.Data.SqlClient;

namespace DBMaintenance
{
    /// <summary>
    /// Class for work to do, when reacting triggers
    /// </summary>
    class ActionExecute
    {

        /// <summary>
        /// when a trigger should show a message in the QVP6
        /// </summary>
        /// <param name="message">Message to show</param>
        /// <returns></returns>
        public static bool actionShowTextInQVP6(string message)
        {
            // Cuts the text to 2045 characters and appends "...", so the stored text is never
            // longer than 2048 characters. That matches the 2048 size of the @QVP6Info parameter.
            // For example, a 3000-character message becomes 2045 + 3 = 2048 characters. A null
            // message throws here, before the try block, so the exception reaches the caller.
            if (message.Length > 2045)
            {
                // Message is to long, cut it short!
                message = message.Substring(0, 2045) + "...";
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
                    Cmd.Parameters.Add("@QVP6Info", SqlDbType.NVarChar, 2048).Value = message;
                    // Returns true only when a row was actually inserted. Zero affected rows, or
                    // any exception (which is logged below), ends in false.
                    if (Cmd.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error,
                    Logging.DBMModuleNames.ActionExecute,
                    "Error writting a new QVP6 entry (actionShowTextInQVP6): " + ex.Message);
            }

            return false;
        }


        /// <summary>
        /// when a trigger should show a message in the QVP6, adds message details at the end of the message
        /// </summary>
        /// <param name="Fac">Message facility of the Syslog packet</param>
        /// <param name="Prio">Message priority of the Syslog packet</param>
        /// <param name="hostName">Message host of the Syslog packet</param>
        /// <param name="MessageText">Original Message text</param>
        /// <param name="message">message to show</param>
        /// <returns></returns>
        public static bool actionShowTextInQVP6(string Fac, string Prio, string hostName, string MessageText, string message)
        {

            // Trim(' ') removes only spaces, not tabs or line breaks. The appended details count
            // toward the 2048-character limit, so with a long message the first overload can cut
            // them off.
            message = message.Trim(' ') +  " Original Msg: " + Fac + ", " + Prio + ", " + hostName + ", " + MessageText;

            return actionShowTextInQVP6(message);

            

        }

    }
}
