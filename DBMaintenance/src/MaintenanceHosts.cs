/*
 * Deletes every Hosts row whose HostLastContact is older than the configured number of days,
 * logging start and finish at Debug level; an error is logged and swallowed, so the finish message
 * is written either way.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data;



namespace DBMaintenance
{
    class MaintenanceHosts
    {
        public static void PurgeHostsEntriesOlderThen() 
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceHosts,"Start purging host entries older then "+AppProperties.DBMEPurgeHostsEntriesOlderThen.ToString()+" days.");

            String queryDeleteFromHosts = "DELETE FROM Hosts WHERE (HostLastContact < @sDate) ";
   
            try
            {

                using (SqlConnection myConnection = new SqlConnection(AppProperties.ConnectionString))
                {
                    myConnection.Open();

                    SqlCommand sc = new SqlCommand(queryDeleteFromHosts, myConnection);
                    // The cutoff is UTC now minus DBMEPurgeHostsEntriesOlderThen days; with 90,
                    // rows last contacted more than 90 days ago are removed.
                    sc.Parameters.Add("@sDate", SqlDbType.DateTime).Value = DateTime.UtcNow.Subtract(new TimeSpan(AppProperties.DBMEPurgeHostsEntriesOlderThen, 0, 0, 0));
                    sc.ExecuteNonQuery();
                }

            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceHosts,"Error deleting old hosts entries: - "+e.Message);
            }

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceHosts, "Finished purging host entries older then " + AppProperties.DBMEPurgeHostsEntriesOlderThen.ToString() + " days.");

        }
    }
}
