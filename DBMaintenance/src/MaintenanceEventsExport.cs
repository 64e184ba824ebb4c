/*
 * Exports Events rows of the previous day, month or year to a tab-separated .log file in the
 * configured export path, then may delete those rows and run a configured external program. Each
 * of the three Export...Records entry points computes a half-open range ending at today's UTC
 * midnight and a file name, and passes both to ExportAndDeleteEventRecords. That method selects
 * the rows into a DataSet, writes them through ExportEventsToFile, and deletes rows or starts the
 * program only after the file write succeeded. Licence bits in AppProperties.activeFunctionCode
 * gate the file write (1024) and the program start (2048). TestExportToFilePath checks the export
 * directory by writing and deleting a test file.
 */
using System;
using System.ServiceProcess;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;

namespace DBMaintenance
{
    class MaintenanceEventsExport
    {
    


        /// <summary>
        /// Has no day-of-month check, so each call exports the whole previous UTC day.
        /// </summary>
        public static void ExportLastDayRecords()
        {
            DateTime ExportDateTo;
            DateTime ExportDateFrom;
            string fileName;

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport, 
                    "Start daily exporting/deleting/start external program.");

            // today 00:00:00 this day
            ExportDateTo = DateTime.Parse(DateTime.UtcNow.ToShortDateString());
            // Formatting the date and parsing it back with " 00:00:00" sets the time part to
            // midnight. Example: a call on the 5th at 13:20 UTC gives the 5th at 00:00.
            ExportDateTo = DateTime.Parse(ExportDateTo.ToString("yyyy-MM-dd") + " 00:00:00");

            // yesterday
            ExportDateFrom = ExportDateTo.Subtract(new TimeSpan(1, 0, 0, 0));
            // One day before the upper bound; in the example above, the 4th at 00:00, so the range
            // covers all of the 4th.
            ExportDateFrom = DateTime.Parse(ExportDateFrom.ToString("yyyy-MM-dd") + " 00:00:00");

            // The name is based on the lower bound, the day being exported; it has no extension
            // because ExportEventsToFile appends ".log".
            fileName = "day_" + ExportDateFrom.ToString("yyyy-MM-dd");

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                "Day export from:" + ExportDateFrom.ToString() + " to:" + ExportDateTo.ToString() + " to file name:" + fileName);

            // The upper bound comes first in this call.
            ExportAndDeleteEventRecords(ExportDateTo, ExportDateFrom, fileName);

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                    "Finished dayly exporting/deleting/start external program.");

        }




        /// <summary>
        /// Exports the whole previous calendar month, but only when called on the first day of a
        /// UTC month; on any other day it returns without logging.
        /// </summary>
        public static void ExportLastMonthRecords()
        {

            DateTime ExportDateTo;
            DateTime ExportDateFrom;
            int month;
            string fileName;

            if (DateTime.UtcNow.Day != 1)
            {
                return;
            }

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                    "Start monthly exporting/deleting/start external program.");

            // today 00:00:00 this day (only 1.)
            ExportDateTo = DateTime.Parse(DateTime.UtcNow.ToShortDateString());
            // Midnight of the 1st, the exclusive upper bound of the month range.
            ExportDateTo = DateTime.Parse(ExportDateTo.ToString("yyyy-MM-dd") + " 00:00:00");

            // last month
            if (DateTime.UtcNow.Month == 1)
                ExportDateFrom = DateTime.Parse(Convert.ToString(DateTime.UtcNow.Year - 1) + "-12-01 00:00:00");
            else
            {
                month = DateTime.UtcNow.Month - 1;
                // D2 pads the month to two digits so the string parses as yyyy-MM-dd; on the 1st
                // of March, month is 2 and the range starts at the 1st of February.
                ExportDateFrom = DateTime.Parse(Convert.ToString(DateTime.UtcNow.Year) + "-" + month.ToString("D2") + "-01 00:00:00");
            }

            // Only year and month appear, for example month_ followed by the exported month as
            // yyyy-MM.
            fileName = "month_" + ExportDateFrom.ToString("yyyy-MM");

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                "Month export from:" + ExportDateFrom.ToString() + " to:" + ExportDateTo.ToString() + " to file name:" + fileName);


            ExportAndDeleteEventRecords(ExportDateTo, ExportDateFrom, fileName);


            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                    "Finished monthly exporting/deleting/start external program.");

        }





        /// <summary>
        /// Exports the whole previous calendar year, and only when called on the 1st of January
        /// (UTC); both checks below must pass.
        /// </summary>
        public static void ExportLastYearRecords()
        {
            DateTime ExportDateTo;
            DateTime ExportDateFrom;
            string fileName;

            if (DateTime.UtcNow.Day != 1)
            {
                return;
            }
            if (DateTime.UtcNow.Month != 1)
            {
                return;
            }


            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport, 
                    "Start yearly exporting/deleting/start external program.");

            // today 00:00:00 this day (only 1.1.)
            ExportDateTo = DateTime.Parse(DateTime.UtcNow.ToShortDateString());
            ExportDateTo = DateTime.Parse(ExportDateTo.ToString("yyyy-MM-dd") + " 00:00:00");

            // last year
            ExportDateFrom = DateTime.Parse( Convert.ToString(DateTime.UtcNow.Year - 1) + "-01-01 00:00:00");

            // The name holds only the exported year, taken from the lower bound.
            fileName = "year_" + ExportDateFrom.ToString("yyyy");

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                "Year export from:" + ExportDateFrom.ToString() + " to:" + ExportDateTo.ToString() + " to file name:" + fileName);


            ExportAndDeleteEventRecords(ExportDateTo, ExportDateFrom, fileName);


            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                    "Finished yearly exporting/deleting/start external program.");

        }



        /// <summary>
        /// <para>Export event records of the given time range to external file</para>
        /// <para>Exports Events in the table 'Events' into text files</para>
        /// <para>in the directory specified in the DBMaintenance Configuration</para>
        /// </summary>
        public static void ExportAndDeleteEventRecords(DateTime ExportDateTo, DateTime ExportDateFrom, string fileName)
        {
            // Filled by the select below and cleared at the end, whether or not anything was
            // exported.
            System.Data.DataSet dataSet = new System.Data.DataSet();


            #region Get the Data from the Database

            try
            {
                SqlConnection myConnection;

                using (myConnection = new SqlConnection(AppProperties.ConnectionString))
                {
                    myConnection.Open();

                    // select data to export
                    String DbCommand;
                    // The columns are in the same order as the header written by
                    // ExportEventsToFile. The range includes ExportDateFrom and excludes
                    // ExportDateTo, so consecutive exports do not overlap; with (nolock) reads
                    // without waiting on row locks.
                    DbCommand = "SELECT EventDateTime,EventFacility,EventLevel,EventVersion,EventHostName,EventAppName,EventProgID,EventMsgID,EventUser,EventMessage,EventSDtimeQuality,EventSDorigin,EventSDmeta,EventSDother,EventURL,FWEvent,FWSourceIP,FWSourcePort,FWProtocol,FWDestinationIP,FWDestinationPort from Events with (nolock) "
                        + "WHERE (EventDateTime >= @fromEventDateTime) and (EventDateTime < @toEventDateTime)";


                    SqlCommand Command;
              
                        Command = new SqlCommand(DbCommand, myConnection);
                        // One hour, because a month or year range can hold many rows.
                        Command.CommandTimeout = 3600;
                        Command.Parameters.Add("@fromEventDateTime", System.Data.SqlDbType.DateTime).Value = ExportDateFrom;
                        Command.Parameters.Add("@toEventDateTime", System.Data.SqlDbType.DateTime).Value = ExportDateTo;
                    
                        SqlDataAdapter Adapter;
                        Adapter = new SqlDataAdapter(Command);
                        // Fill creates table 0 in the DataSet, which is the only table the rest of
                        // the method reads.
                        Adapter.Fill(dataSet);
                }

            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEventsExport, 
                    "Error selecting events for export as " + fileName + ": " + ex.Message);
                // rows read before the error are not all of the range: export and delete nothing
                return;
            }
            #endregion


            #region Thread.Sleep
            //See if any data is returned. This prevents exporting of empty XML files, when the DBM stops during export
            Thread.Sleep(200);
            #endregion


            #region Write TXT File
            // The conditions short-circuit, so an empty result never calls ExportEventsToFile: no
            // file is written, nothing is deleted and no program starts. Rows are deleted only
            // when the file write returned true.
            if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0 && ExportEventsToFile(ref dataSet, fileName))
            {

                // Deletion is a separate setting; without it the exported rows stay in the table.
                if (AppProperties.DBMExportToTxtDeleteAfterExport)
                {
                    // now we can delete, last transaction was successfull !
                    try
                    {

                        SqlConnection myConnection;

                        using (myConnection = new SqlConnection(AppProperties.ConnectionString))
                        {
                            myConnection.Open();

                            // delete data
                            String DbCommand; // for deletion
                            // Uses the same half-open range and parameter values as the select, so
                            // the deleted range matches the exported one.
                            DbCommand = "DELETE from Events WHERE (EventDateTime >= @fromEventDateTime) and (EventDateTime < @toEventDateTime) ";


                            SqlCommand Command;
                    
                            Command = new SqlCommand(DbCommand, myConnection);
                            Command.CommandTimeout = 3600;
                            Command.Parameters.Add("@fromEventDateTime", System.Data.SqlDbType.DateTime).Value = ExportDateFrom;
                            Command.Parameters.Add("@toEventDateTime", System.Data.SqlDbType.DateTime).Value = ExportDateTo;
                            Command.ExecuteNonQuery();
                        }
                        

                    }
                    catch (Exception ex)
                    {
                        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEventsExport, 
                            "Error deleting event entries exportet as " + fileName + ": " + ex.Message);
                    }
                }


                #region Thread.Sleep
                //Time for a break :-)
                Thread.Sleep(200);
                #endregion


                #region Start external program
                // Licence bit 2048 allows starting the program; without it an info message is
                // logged even when no program is configured.
                if ((AppProperties.activeFunctionCode & 2048) != 0)
                {
                    if (AppProperties.DBMExportToTxtStartProgramAfterExport)
                    {
                        try
                        {
                            string programLine;
                            int spacePosition;
                            string programName;
                            string programParameter;
                            int waitCount;
                            System.Diagnostics.Process externalProcess;

                            // split program name and parameters at the first space
                            programLine = AppProperties.DBMExportToTxtStartProgramName.TrimEnd(' ');
                            // Splits at the first space: everything before it is the program,
                            // everything after it the parameters. Example: "zip -q %p/%f.log"
                            // gives program "zip" and parameters "-q %p/%f.log".
                            spacePosition = programLine.IndexOf(" ");
                            if (spacePosition < 0)
                            {
                                programName = programLine;
                                programParameter = "";
                            }
                            else
                            {
                                programName = programLine.Substring(0, spacePosition);
                                programParameter = programLine.Substring(spacePosition + 1);
                            }

                            // replace %p with export path and %f with file name
                            programParameter = programParameter.Trim(' ');
                            // %p becomes the export path without trailing spaces or backslashes,
                            // and %f the file name without its .log extension; in the example the
                            // parameters become "-q " followed by the path, a slash, the file name
                            // and ".log".
                            programParameter = programParameter.Replace("%p", AppProperties.DBMExportToTXTPath.TrimEnd(' ', '\\'));
                            programParameter = programParameter.Replace("%f", fileName);

                            programName = programName.Trim(' ');
                            // Placeholders are also replaced in the program name, so the program
                            // itself can live in the export directory.
                            programName = programName.Replace("%p", AppProperties.DBMExportToTXTPath.TrimEnd(' ', '\\'));
                            programName = programName.Replace("%f", fileName);

                            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                                "Starting '" + programName + "' with parameter:'" + programParameter + "'.");

                            // Any failure to start is caught below and logged; the export and
                            // deletion above are not undone.
                            externalProcess = System.Diagnostics.Process.Start(programName, programParameter);

                            // wait at most 10 minutes (1200 * 500ms)
                            waitCount = 0;
                            // Polls every 500 ms; after 1200 polls, about 600 s, the process is
                            // killed and the loop ends.
                            while (!externalProcess.HasExited)
                            {
                                Thread.Sleep(500);
                                waitCount++;
                                if (waitCount >= 1200)
                                {
                                    externalProcess.Kill();
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEventsExport,
                                        "Error: External program execution killed because process did not finish within 10 minute.");
                                    break;
                                }
                            }

                            // The exit code is logged only when the process was not killed, since
                            // a killed process has no meaningful code.
                            if (waitCount < 1200)
                            {
                                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                                    "Program execution finished with code " + externalProcess.ExitCode.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEventsExport,
                                "Error starting external program after event entries exportet as " + fileName + ": " + ex.Message);
                        }
                    }
                }
                else
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.MaintenanceEventsExport,
                        "Your MegaLog licence does not allow to start external programs.");
                }
                #endregion

            }

            // Releases the selected rows held in the DataSet.
            dataSet.Clear();
            #endregion






        }


        /// <summary>
        /// Checks that the export directory is writable, but only when at least one of the yearly,
        /// monthly or daily exports is enabled and a path is set. It writes and then deletes
        /// test.log; on any error it logs, posts the message to QVP6 and returns false. In every
        /// other case it records the current DBMConfigUpdated value in lastTXTFilePathCheck and
        /// returns true.
        /// </summary>
        public static bool TestExportToFilePath()
        {
            string fileName;
            StreamWriter writer = null;
            string FehlerNachricht;

            // Trailing spaces and backslashes are trimmed before adding the separator, so "path\"
            // and "path" give the same file name.
            fileName = AppProperties.DBMExportToTXTPath.TrimEnd(' ', '\\') + Path.DirectorySeparatorChar + "test.log";
            if (AppProperties.DBMExportToTxtPastYear || AppProperties.DBMExportToTxtPastMonth || AppProperties.DBMExportToTxtPastDay)
            {
                if (AppProperties.DBMExportToTXTPath.Length > 0)
                {
                    try
                    {

                        // testing to open a file
                        writer = new StreamWriter(fileName, false);

                        Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.MaintenanceEventsExport,
                        "Testing file export path name now.");


                        writer.Write("testline");
                        writer.Flush();

                        writer.Close();

                        System.IO.File.Delete(fileName);

                    }
                    catch (Exception ex)
                    {
                        // The same text goes to the log (with exception details) and to QVP6
                        // (without them).
                        FehlerNachricht = "Error with file export path. Please check your settings in Config/DB-Config/TXT File Export Path Name. (Presently set to: "
                                  + AppProperties.DBMExportToTXTPath + ") ";
                        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEventsExport,
                              FehlerNachricht + ex.ToString());
                        MaintenanceQVP.sendMessageDirectToQVP6(FehlerNachricht);

                        return false;
                    }
                }
            }

            // Also reached when nothing was tested, so a disabled export or an empty path counts
            // as checked.
            AppProperties.lastTXTFilePathCheck = AppProperties.DBMConfigUpdated;

            return true;
        }



        /// <summary>
        ///  Export events from dataset to a certain file (create file)
        ///  textfile is tab separated with a header row
        /// </summary>
        ///  /// <param name="ds">dataset with records</param>
        ///  /// <param name="fileName">filename of exported file</param>
        /// <returns>true/false - succcess or not</returns>
        public static bool ExportEventsToFile(ref System.Data.DataSet ds, string fileName)
        {


            // filename with path...
            string fileNameWithPath = AppProperties.DBMExportToTXTPath.TrimEnd(' ', '\\') + Path.DirectorySeparatorChar + fileName + ".log";
            // Writes the DataSet's first table to the export directory as fileName plus ".log".
            // The file starts with a tab-separated header row and holds one line per row, each
            // field followed by a tab, so every line ends with a tab. Returns false without
            // writing when licence bit 1024 is missing, and false on any error while writing.
            System.IO.StreamWriter writer = null;

            // Counts rows written, for the progress messages below.
            int countExported = 0;

         
            // Licence bit 1024 allows writing the export file.
            if ((AppProperties.activeFunctionCode & 1024) != 0)
            {
                #region Try block to write the File
                try
                {
                    // false means overwrite: an existing file with the same name is replaced, not
                    // appended to.
                    writer = new System.IO.StreamWriter(fileNameWithPath, false);

                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.MaintenanceEventsExport,
                            "Start generating " + fileNameWithPath + " ...");






                    #region Header
                    // build file header
                    writer.Write("EventDateTime\tEventFacility\tEventLevel\tEventVersion\tEventHostName\tEventAppName\tEventProgID\tEventMsgID\tEventUser\tEventMessage" +
                     "\tEventSDtimeQuality\tEventSDorigin\tEventSDmeta\tEventSDother\tEventURL" +
                     "\tFWEvent\tFWSourceIP\tFWSourcePort\tFWProtocol\tFWDestinationIP\tFWDestinationPort");

                  
 

                    // add linebreak
                    writer.Write(writer.NewLine);

                     Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                            " - header row written ...");

                    

                    // Debug write loop counter at 10, 100, 1000, ... records
                    string modSpinVariable = "0";
                    // Each column is cast directly to its expected type, so a DBNull or a
                    // different type in any column throws; the catch below then logs and returns
                    // false, and the caller deletes nothing.
                    foreach (DataRow dsEventRow in ds.Tables[0].Rows)
                    {
                        countExported++;

                        // add attributes
                        //EventDateTime
                        writer.Write(Common.DateTimeToSQLConformDateString((System.DateTime)dsEventRow["EventDateTime"]) + "\t");
                        //EventFacility
                        writer.Write(Common.FacilityToString((byte)dsEventRow["EventFacility"]) + "\t");
                        //EventLevel
                        writer.Write(Common.PrioToString((byte)dsEventRow["EventLevel"]) + "\t");
                        // EventVersion
                        writer.Write(Convert.ToString((byte)dsEventRow["EventVersion"]) + "\t"); 
                        //EventHostName
                        writer.Write((string)dsEventRow["EventHostName"] + "\t"); 
                        //EventAppName
                        writer.Write((string)dsEventRow["EventAppName"] + "\t");  
                        //EventProgID
                        writer.Write((string)dsEventRow["EventProgID"] + "\t"); 
                        //EventMsgID
                        writer.Write((string)dsEventRow["EventMsgID"] + "\t");  
                        //EventUser
                        writer.Write((string)dsEventRow["EventUser"] + "\t");  
                        //EventMessage
                        writer.Write((string)dsEventRow["EventMessage"] + "\t");
                        //EventSDtimeQuality
                        writer.Write((string)dsEventRow["EventSDtimeQuality"] + "\t"); 
                        //EventSDorigin
                        writer.Write((string)dsEventRow["EventSDorigin"] + "\t"); 
                        //EventSDmeta
                        writer.Write((string)dsEventRow["EventSDmeta"] + "\t"); 
                        //EventSDother
                        writer.Write((string)dsEventRow["EventSDother"] + "\t"); 
                        //EventURL
                        writer.Write((string)dsEventRow["EventURL"] + "\t");  
                        //FWEvent
                        writer.Write((string)dsEventRow["FWEvent"] + "\t"); 
                        //FWSourceIP
                        writer.Write(Common.IPToString((long)dsEventRow["FWSourceIP"]) + "\t"); 
                        //FWSourcePort
                        writer.Write(Convert.ToString((int)dsEventRow["FWSourcePort"]) + "\t"); 
                        //FWProtocol
                        writer.Write(Convert.ToString((short)dsEventRow["FWProtocol"]) + "\t"); 
                        //FWDestinationIP
                        writer.Write(Common.IPToString((long)dsEventRow["FWDestinationIP"]) + "\t");  
                        //FWDestinationPort
                        writer.Write(Convert.ToString((int)dsEventRow["FWDestinationPort"]) + "\t"); 



                        // add linebreak
                        writer.Write(writer.NewLine);

                        // Flush File Buffer to physical file after writing each record,
                        // so we can check the Last_Write_Time of the file
                        writer.Flush();


                        // The suffix gains a zero each time it matches. Trace: at 10, "10" ends
                        // with "0", a message is logged and the suffix becomes "00"; 20 to 99 do
                        // not end with "00"; 100 matches, and so on, so messages appear at 10,
                        // 100, 1000 and so on.
                        if (countExported.ToString().EndsWith(modSpinVariable))
                        {
                            modSpinVariable = modSpinVariable + "0";
                            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                            " - up to now " + countExported.ToString() + " lines exported ...");
                        }

                    }

                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                       " - in total " + countExported.ToString() + " lines exported ...");
                    
                    // Closed only on the success path; the final log lines come after the close.
                    writer.Close();

                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.MaintenanceEventsExport,
                     " - files closed ...");

                   
                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.MaintenanceEventsExport,
                            "File export to " + fileNameWithPath + " finished.");





                    #endregion


                }
                catch (Exception ex)
                {
                    // Any exception from opening, writing or a column cast lands here.
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceEventsExport, 
                            "Error creating export file " + fileNameWithPath + ". " + ex.Message);
                    return false;
                }
                #endregion 
            }
            else
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.MaintenanceEventsExport,
                        "Your MegaLog license does not allow to export events to file.");
                return false;
            }


            // Reached only when the licence allowed the write and the whole write finished without
            // an exception.
            return true;
        }


    }
}
