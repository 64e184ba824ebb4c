/*
 * Manages the MegaLog SQL Server database: it checks that the server is reachable, reads the
 * installed schema version from ModuleInfo, creates the database from an ordered script list and
 * applies an update script named after the current version. readSQLScriptFromFile splits each
 * script into batches on its GO lines. executeSQLScripts runs those batches one by one on a single
 * connection, logging and skipping any failed batch. A script file is renamed to "-bak" once one
 * of its batches succeeds, so later calls no longer find it and do not run it again.
 */
using System;
using System.Data;
using System.Reflection;
using System.IO;
using System.Data.SqlClient;


namespace DBMaintenance
{
    class SQLConnect
    {
        /// <summary>
        /// Returns true when a trivial query succeeds against the Master catalog, so it tests the
        /// server even when the MegaLog database does not exist yet.
        /// </summary>
        public static bool SQLServerAvailable()
        {

            DataSet ds = new DataSet();

            try
            {
                // The catalog swap only works if the connection string contains exactly "Initial
                // Catalog=MegaLog;"; otherwise the string is used unchanged.
                SqlConnection con = new SqlConnection(AppProperties.ConnectionString.Replace("Initial Catalog=MegaLog;", "Initial Catalog=Master;"));

                SqlDataAdapter da;
                da = new SqlDataAdapter("SELECT current_user", con);
                // Fill opens the closed connection itself for the query.
                da.Fill(ds);
                con.Close();        
                return true;
            }
            catch (Exception exp)
            { 
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.SQLConnect, "No SQL server not found! " + exp.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns the ModuleInfoVersionInstalled text of the row with ID 'DB', or "" after a
        /// SqlException. Only SqlException is caught, so a missing row or a non-string value throws
        /// to the caller.
        /// </summary>
        public static string getDalleTraDBVersion()
        {
            DataSet ds = new DataSet();


            try
            {
                SqlConnection con = new SqlConnection(AppProperties.ConnectionString);
                SqlDataAdapter da;
                da = new SqlDataAdapter("SELECT ModuleInfoVersionInstalled FROM ModuleInfo WHERE (ModuleInfoID = 'DB')", con);
                da.Fill(ds);
                con.Close();
                return (string)ds.Tables[0].Rows[0]["ModuleInfoVersionInstalled"];
            }
            catch (SqlException ex)
            { 
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.SQLConnect,"No MegaLog database found! Error code " + ex.Number.ToString() + " " + ex.ToString());
            }

            return "";
        }

        /// <summary>
        /// Looks for one update script named after the version in AppProperties.databaseVersion.
        /// For example, version "1.2" looks for updates/MSSQL/update.for.1.2.sql next to the
        /// executable. Returns true only when a script was found and executeSQLScripts reported
        /// success.
        /// </summary>
        public static bool checkForDBUpdates()
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.SQLConnect, "Check for updates for MegaLog database version " + AppProperties.databaseVersion);

            string strFileName = "update.for." + AppProperties.databaseVersion + ".sql";
            string strSQLScriptPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "updates" + Path.DirectorySeparatorChar + "MSSQL" + Path.DirectorySeparatorChar;

            if (File.Exists(strSQLScriptPath + strFileName))
            {
                string[] strScriptlist = {strFileName};


                if (executeSQLScripts(strSQLScriptPath, strScriptlist, AppProperties.ConnectionString))
                {
                    // Re-reading the version means the next call looks for the next version's
                    // script. Versions are therefore upgraded one step per call, and Timer calls
                    // this every five-minute cycle.
                    AppProperties.databaseVersion = getDalleTraDBVersion();
                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.SQLConnect, "MegaLog database is updated now to " + AppProperties.databaseVersion);
                    return true;
                }
                else
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.SQLConnect, "Error updating MegaLog database with script file \"" + strFileName + "\"!");
                }                

            }
            
            return false;
        }

        /// <summary>
        /// Builds a new database by running the listed scripts in order from scripts/MSSQL next to
        /// the executable. CreateDB.sql comes first, so the database exists before the table and
        /// data scripts run.
        /// </summary>
        public static bool createDalleTraDB()
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.DBMModuleNames.SQLConnect, "Database not found, start to create a new database!");

            string[] strScriptlist = { "CreateDB.sql", "CreateTables.sql", "TMConfig.sql", "DBMaintanance.sql","Sounds.sql",
                                       "Actions.sql","Hosts.sql","ModulInfo.sql","Ports.sql","Protocols.sql","FilterDetails.sql","ActionFilterDefinitions.sql","TLPPFilterDefinitions.sql","RTVFilterDefinitions.sql","TLPPGroups.sql","TLPPs.sql","Users.sql"
                                       };

            string strSQLScriptPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "scripts" + Path.DirectorySeparatorChar + "MSSQL" + Path.DirectorySeparatorChar;

            // Replaces every occurrence of "MegaLog" in the connection string, not only the
            // catalog name, so the scripts run against Master.
            string strConnectionString = AppProperties.ConnectionString.Replace("MegaLog", "Master");
        
            if (executeSQLScripts(strSQLScriptPath, strScriptlist, strConnectionString))
	        {
                Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.DBMModuleNames.SQLConnect, "New MegaLog database created!");
                return true;    
	        }
            Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.SQLConnect, "Error creating new MegaLog database!");    
            return false;
        }


        /// <summary>
        /// Returns true once the connection opens and the file loop ends, even if some batches
        /// failed or some files were missing, since those cases are only logged. False comes only
        /// from errors outside the per-batch try, such as opening the connection or reading a file.
        /// </summary>
        private static bool executeSQLScripts(string path, string[] FileNames, string conString)
        {
            Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.SQLConnect, "Start to execute sql script(s) ...");

            string currentFile = "";
            try
            {
                SqlConnection conn = new SqlConnection(conString);
                conn.Open();

                foreach (string strFile in FileNames)
                {
                    // Kept outside the loop so the outer catch can name the file where execution
                    // stopped.
                    currentFile = strFile;
                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.DBMModuleNames.SQLConnect, "Executing now sql script " + strFile);

                    // A missing file is logged and skipped, and the remaining files still run.
                    if (File.Exists(path + strFile))
                    {
                        string[] strSQLs = readSQLScriptFromFile(path + strFile);

                        foreach (string strSQL in strSQLs)
                        {
                            try
                            {
                                SqlCommand cmd = new SqlCommand(strSQL, conn);
                                cmd.ExecuteNonQuery();

                                try
                                {
                                    FileInfo sourceFile = new FileInfo(path + strFile);
                                    if (sourceFile.Exists)
                                    {
                                        // Runs after every successful batch, but only the first
                                        // success finds the file. The batches still to run were
                                        // already read into memory, so they continue, and later
                                        // File.Exists checks no longer see the script.
                                        sourceFile.MoveTo(path + strFile + "-bak");
                                    }
                                }
                                catch {}
                            }
                            catch
                            {
                                // A failing batch is logged with its full text and the loop moves
                                // on to the next batch.
                                Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.DBMModuleNames.SQLConnect, "Error in executing sql script \"" + currentFile + "\" line \"" + strSQL + "\". Go ahead with next line.");
                            }
                        }
                    }
                    else
                    {
                        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.SQLConnect, "Error, sql script file \"" + currentFile + "\" not found.");
                    }

                }

                conn.Close();
                return true;
            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.SQLConnect, "General error in executing sql scripts. Execution stopped at file \"" + currentFile + "\". " + ex.Message);
            }

            return false;
        }

        private static string[] readSQLScriptFromFile(string FilePathName)
        {
            System.IO.StreamReader objReader = new System.IO.StreamReader(FilePathName);
            string strLine = "";
            string strContent = "";

            while (!objReader.EndOfStream)
            {
                strLine = objReader.ReadLine();

                //ignore comment and empty lines
                if (!strLine.StartsWith("/*") && strLine.Length > 0)
                {
                    // CRLF is appended to every kept line whatever the file uses, so the
                    // "\r\nGO\r\n" pattern below matches.
                    strContent = strContent + strLine + "\r\n";
                }   
            }

            objReader.Close();

            //cut out special MSSQL parameters
            strContent = strContent.Replace("ON PRIMARY", "");
            // Removes filegroup clauses from CREATE statements.
            strContent = strContent.Replace("ON [PRIMARY]", "");

            //replace GOs, the other line breaks separate words
            strContent = strContent.Replace("\r\nGO\r\n", "|||");
            // The remaining line breaks become spaces, so each batch is one line of SQL.
            strContent = strContent.Replace("\r\n", " ");

            string[] strDelimeter = { "|||" };

            return strContent.Split(strDelimeter, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
