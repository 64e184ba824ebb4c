/*
 * Deletes old rows from three statistics tables, each with a retention that fits its granularity:
 * 14 days for per-minute rows, 365 days for per-hour rows and 4 calendar years for per-day rows,
 * each counted back from the current UTC time. Each method opens its own connection, runs one
 * parameterised DELETE with a one-hour command timeout and logs a failure as an Error without
 * rethrowing. Timer's midnight jobs call them in the order minute, hour, day, pausing half a
 * second between calls.
 */
using System;
using System.Data.SqlClient;


namespace DBMaintenance
{
    class MaintenanceEventStatistics
    {
        /// <summary>
        /// Removes per-minute statistics older than 14 days. Debug messages mark the start and end.
        /// </summary>
        public static void PurgeOldEventStatisticsByMin()
        {

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventStatistics, "Start purging event statistics by minute.");


            string sSQL = "DELETE FROM EventStatisticsByMin WHERE EventStatisticTimeStamp < @EventStatisticTimeStamp ";
            try
            {
                using (SqlConnection conn = new SqlConnection(AppProperties.ConnectionString))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(sSQL, conn);

                    // Only rows strictly older than the cutoff go. For example, a row 13 days and
                    // 23 hours old stays, and a row 14 days and 1 second old is deleted.
                    cmd.Parameters.Add("@EventStatisticTimeStamp", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow.AddDays(-14);
                    // CommandTimeout is in seconds, so 3600 allows a large delete up to one hour
                    // before ADO.NET aborts it.
                    cmd.CommandTimeout = 3600;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            { Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEventStatistics, "Error in deleting statistics older then 14 days in EventStatisticsByMin from db: " + exp.Message); }

            // Logged whether or not the delete succeeded, because the catch above does not return.
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventStatistics, "Finished purging event statistics by minute.");

        }

        /// <summary>
        /// Removes per-hour statistics older than 365 days. The flow is the same as
        /// PurgeOldEventStatisticsByMin.
        /// </summary>
        public static void PurgeOldEventStatisticsByHour()
        {

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventStatistics, "Start purging event statistics by hour.");
            
            string sSQL = "DELETE FROM EventStatisticsByHour WHERE EventStatisticTimeStamp < @EventStatisticTimeStamp ";
            try
            {
                using (SqlConnection conn = new SqlConnection(AppProperties.ConnectionString))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(sSQL, conn);

                    // A fixed 365 days, not a calendar year, so across a leap day the cutoff lands
                    // one calendar day later than a year back would.
                    cmd.Parameters.Add("@EventStatisticTimeStamp", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow.AddDays(-365);
                    cmd.CommandTimeout = 3600;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            { Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEventStatistics, "Error in deleting statistics older then 365 days in EventStatisticsByHour from db: " + exp.Message); }

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventStatistics, "Finished purging event statistics by hour.");


        }

        /// <summary>
        /// Removes per-day statistics older than four calendar years. The flow is the same as the
        /// other two purges.
        /// </summary>
        public static void PurgeOldEventStatisticsByDay()
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventStatistics, "Start purging event statistics by day.");

            string sSQL = "DELETE FROM EventStatisticsByDay WHERE EventStatisticTimeStamp < @EventStatisticTimeStamp ";
            try
            {
                using (SqlConnection conn = new SqlConnection(AppProperties.ConnectionString))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(sSQL, conn);

                    // AddYears moves by calendar years. A run on 29 February gives a cutoff of 28
                    // February, because the target year has no 29th.
                    cmd.Parameters.Add("@EventStatisticTimeStamp", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow.AddYears(-4);
                    cmd.CommandTimeout = 3600;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            { Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEventStatistics, "Error in deleting statistics older then 4 years in EventStatisticsByDay from db: " + exp.Message); }

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventStatistics, "Finished purging event statistics by day.");


        }

    }
}
