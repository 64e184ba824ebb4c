/*
 * Deletes ModuleErrors rows older than seven days, the rows Logging.logToDatabase inserts, and
 * logs any failure instead of throwing.
 */
using System;
using System.Data.SqlClient;

namespace DBMaintenance
{
    class MaintenanceModuleErrors
    {
        /// <summary>
        /// Called from Timer's midnight jobs. Each call uses its own connection and a one-hour
        /// command timeout.
        /// </summary>
        public static void PurgeModuleErrorsEnties()
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceModuleErrors, "Start purging module errors older then 7 days.");

            string sSQL = "DELETE FROM ModuleErrors WHERE (ModuleErrorDateTime < @sDate)";

            try
            {
                using (SqlConnection conn = new SqlConnection(AppProperties.ConnectionString))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(sSQL, conn);
                    // The cutoff is exactly 7 × 24 hours before the current UTC time. UTC matches
                    // the ModuleErrorDateTime values Logging writes, so the comparison uses one
                    // clock.
                    cmd.Parameters.Add("@sDate", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow.Subtract(new TimeSpan(7, 0, 0, 0));
                    cmd.CommandTimeout = 3600;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            { Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceModuleErrors, "Error deleting old ModuleErrors entries: - " + exp.Message); }

            // Logged even after a failed delete, since the catch does not return.
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceModuleErrors, "Finised purging module errors older then 7 days.");
        }

    }
}
