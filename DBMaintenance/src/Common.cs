/*
 * Gathers static helpers for the maintenance service: a query runner that fills a DataSet,
 * formatters that turn packed IPv4 numbers, syslog severities and facilities into text, and
 * routines that read, create and update this machine's ModuleInfo row and the single DBMaintanance
 * row. Every database routine opens its own SqlConnection from AppProperties.ConnectionString and
 * disposes it before returning, so no connection state is shared between calls. The ModuleInfo
 * routines key this machine's row by "DBM-" plus the machine name, and GetModulInfo and
 * CreateModulInfo copy database values into AppProperties. Database failures are logged and turned
 * into false or null; FillDataSet catches only SqlException.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;

namespace DBMaintenance
{
    /// <summary>
    /// Holds only static members, so it is used without creating an instance.
    /// </summary>
    class Common
    {
        /// <summary>
        /// Runs query on a fresh connection and returns every result set it produces as tables of
        /// one DataSet, the first at Tables[0]. The text is sent as given, with no parameters, so
        /// callers must escape any value they splice in, as GetModulInfo does with quotes. On a
        /// SqlException it logs the query and message at Debug level and returns null, so callers
        /// must handle null; other exception types leave the method.
        /// </summary>
        internal static DataSet FillDataSet(String query)
        {
            DataSet dataSet = new DataSet();

            try
            {
                SqlDataAdapter adapter;
                using (SqlConnection myConnection = new SqlConnection(AppProperties.ConnectionString))
                {
                    myConnection.Open();
                    // The adapter works on the already opened connection, so Fill leaves it open
                    // and the using block closes it.
                    adapter = new SqlDataAdapter(query, myConnection);
                    adapter.Fill(dataSet);

                    // Returning inside using still disposes the connection; the DataSet stays
                    // usable because it holds the rows in memory.
                    return dataSet;
                }
            }
            catch (SqlException e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.DBMModuleNames.Common, "Error in executing sql command in \"FillDataSet\". The query string was: " + query + " with error message " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads an IPv4 address packed into the low 32 bits of ipaddr, most significant byte
        /// first, and prints the four bytes as decimal numbers separated by dots. Bits above the
        /// low 32 are dropped by the masks.
        /// </summary>
        internal static string IPToString(Int64 ipaddr)
        {
            // Zero is treated as no address and gives an empty string rather than four zero
            // octets.
            if (ipaddr == 0)
            {
                return "";
            }
            else
            {
                // In C# >> binds tighter than &, so each argument is (ipaddr >> n) & 0xFF, one
                // octet in the range 0..255.
                return string.Format("{0}.{1}.{2}.{3}",
                                        ipaddr >> 24 & 0xFF,
                                        ipaddr >> 16 & 0xFF,
                                        ipaddr >> 8 & 0xFF,
                                        ipaddr & 0xFF);
            }
        }

        /// <summary>
        /// Widens through Convert.ToByte, which throws OverflowException for a negative value, so
        /// only 0..127 reach the byte overload.
        /// </summary>
        internal static string PrioToString(sbyte Prio)
        {
            return PrioToString(System.Convert.ToByte(Prio));
        }

        /// <summary>
        /// Maps the syslog severity codes 0 to 7 to their names, 0 being the most severe; any other
        /// value comes back as its decimal digits, so 9 gives "9".
        /// </summary>
        internal static string PrioToString(byte Prio)
        {
            switch (Prio)
            {
                case 0:
                    return "Emergency";
                case 1:
                    return "Alert";
                case 2:
                    return "Critical";
                case 3:
                    return "Error";
                case 4:
                    return "Warning";
                case 5:
                    return "Notice";
                case 6:
                    return "Info";
                case 7:
                    return "Debug";
                default:
                    return System.Convert.ToString(Prio);
            }
        }

        /// <summary>
        /// Same conversion as the sbyte PrioToString: a negative Facility makes Convert.ToByte
        /// throw.
        /// </summary>
        internal static string FacilityToString(sbyte Facility)
        {
            return (FacilityToString(System.Convert.ToByte(Facility)));
        }

        /// <summary>
        /// Maps facility codes 0 to 23 to short names, with Local0..Local7 at 16..23; values from
        /// 24 up come back as decimal text, e.g. 30 gives "30".
        /// </summary>
        internal static string FacilityToString(byte Facility)
        {
            switch (Facility)
            {
                case 0:
                    return "Kernel";
                case 1:
                    return "User";
                case 2:
                    return "Mail";
                case 3:
                    return "Daemon";
                case 4:
                    return "Auth";
                case 5:
                    return "Syslog";
                case 6:
                    return "Lpr";
                case 7:
                    return "News";
                case 8:
                    return "UUCP";
                case 9:
                    return "Cron";
                case 10:
                    return "System0";
                case 11:
                    return "System1";
                case 12:
                    return "System2";
                case 13:
                    return "System3";
                case 14:
                    return "System4";
                case 15:
                    return "System5";
                case 16:
                    return "Local0";
                case 17:
                    return "Local1";
                case 18:
                    return "Local2";
                case 19:
                    return "Local3";
                case 20:
                    return "Local4";
                case 21:
                    return "Local5";
                case 22:
                    return "Local6";
                case 23:
                    return "Local7";
                default:
                    return System.Convert.ToString(Facility);
            }
        }

        /// <summary>
        /// This function will transform a date into a simple, locale independent string
        /// </summary>
        internal static string DateTimeToSQLConformDateString(DateTime dt)
        {
            // The MSSQL DB is international and does not expect the US-style date-format, so we will 
            // transform this to a very simple format:

            return dt.ToString("yyyy-MM-dd HH:mm:ss");

        }

        /// <summary>
        /// Refreshes this machine's ModuleInfo row: it builds the row key, reads the running
        /// assembly's version, and sets installed version, status text, last contact time in UTC
        /// and a fixed update link in one parameterised UPDATE. It returns true only when at least
        /// one row matched the key, so false means either that no row exists yet for this machine,
        /// which CreateModulInfo inserts, or that an exception occurred, which is logged at Error.
        /// </summary>
        public static bool UpdateModulInfo(String dbmStatus)
        {
            // The key is "DBM-" plus the machine name, cut to 250 characters to fit the
            // 250-character @ModuleInfoID parameter. GetModulInfo and CreateModulInfo build the
            // same key, so a change here must be made in all three.
            String dbmStateTmp = "DBM-" + Environment.MachineName;
            if (dbmStateTmp.Length > 250)
            {
                // This should never ever happen as the DB can hold a name length up-to 512 characters
                dbmStateTmp = dbmStateTmp.Substring(0, 250);
            }

            // Get the version of this software:
            System.Reflection.Assembly thisAssemblyTmp = System.Reflection.Assembly.GetExecutingAssembly();
            AssemblyName assemblyNameTmp = thisAssemblyTmp.GetName();
            Version versionTmp = assemblyNameTmp.Version;
            String assemblyStringTmp = String.Format(System.Convert.ToString(versionTmp));

            // Only the key filters the row; the link column gets a literal while the other three
            // values travel as parameters.
            String queryInfoTmp = "UPDATE ModuleInfo set ModuleInfoVersionInstalled = @ModuleInfoVersionInstalled, ModuleInfoUpdateLinkInternet = 'http://www.dalletra.eu/download', ModuleInfoStatus = @ModuleInfoStatus, ModuleInfoLastContact = @ModuleInfoLastContact WHERE ModuleInfoID = @ModuleInfoID ";

            try
            {
                // Update ModulInfo table
                // --------

                // This should be fine as we are already connected
                using (SqlConnection myConnectionModulInfo = new SqlConnection(AppProperties.ConnectionString))
                {
                    myConnectionModulInfo.Open();

                    SqlCommand scModulInfo = new SqlCommand(queryInfoTmp, myConnectionModulInfo);
                    scModulInfo.Parameters.Add("@ModuleInfoVersionInstalled", SqlDbType.NVarChar, 256).Value = assemblyStringTmp;
                    scModulInfo.Parameters.Add("@ModuleInfoStatus", SqlDbType.NVarChar, 256).Value = dbmStatus;
                    // Last contact is stored in UTC, the same clock the purge routines use for
                    // their cutoffs.
                    scModulInfo.Parameters.Add("@ModuleInfoLastContact", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    // MSSQL cannot hold a port value for its SERVERPROPERTY("MachineName") option, so we derive the DBM state from what we figured out ...
                    scModulInfo.Parameters.Add("@ModuleInfoID", SqlDbType.NVarChar, 250).Value = dbmStateTmp;
                    // ExecuteNonQuery returns the number of updated rows; zero means no row
                    // carries this key.
                    if (scModulInfo.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.Common, "Error updating ModulInfo entry: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads licence code, local update link, active function code and auto-update flag of this
        /// machine's row into AppProperties and returns true if the row exists. It returns false
        /// when no row matches and also when anything throws: a null DataSet from FillDataSet makes
        /// the Tables access throw, and a DBNull in any of the four columns makes its cast throw
        /// InvalidCastException; both are logged at Error.
        /// </summary>
        public static bool GetModulInfo()
        {
            String dbmStateTmp = "DBM-" + Environment.MachineName;
            if (dbmStateTmp.Length > 250)
            {
                // This should never ever happen as the DB can hold a name length up-to 512 characters
                dbmStateTmp = dbmStateTmp.Substring(0, 250);
            }

            try
            {

                // The key is spliced into the SQL text, so each single quote is doubled to keep it
                // inside the string literal: a ' in the machine name becomes ''.
                DataSet ds = FillDataSet("SELECT ModulInfoLicenceCode, ModuleInfoUpdateLinkLocal, ModulInfoAutoUpdateToken, ModulInfoActiveFunctionCode FROM ModuleInfo WHERE (ModuleInfoID = '" + dbmStateTmp.Replace("'", "''") + "')");

                if (ds.Tables[0].Rows.Count > 0)
                {
                    // If a later cast throws, the values already assigned here stay in
                    // AppProperties.
                    AppProperties.LicenseCode = (String)ds.Tables[0].Rows[0]["ModulInfoLicenceCode"];
                    AppProperties.ModuleInfoUpdateLinkLocal = (String)ds.Tables[0].Rows[0]["ModuleInfoUpdateLinkLocal"];
                    AppProperties.activeFunctionCode = (Int32)ds.Tables[0].Rows[0]["ModulInfoActiveFunctionCode"];
                    AppProperties.ModulInfoAutoUpdateToken = (bool)ds.Tables[0].Rows[0]["ModulInfoAutoUpdateToken"];
                    return true;
                }
            } catch (Exception e) {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.Common, "Error getting ModulInfo entry: " + e.Message);
            }
            // If we are here, something went wrong ...
            return false;
        }

        /// <summary>
        /// This function creates a ModulInfo entry for the DBM
        /// </summary>
        public static bool CreateModulInfo()
        {
            // Copies the licence and maintenance fields of the template row whose ModuleInfoID is
            // 'DB' into a new row for this machine, adding its key, assembly version, UTC contact
            // time, status 'Up' and an auto-update flag of false. Returns false without inserting
            // when no template row exists, when the insert affects no rows, or on any exception,
            // including a null DataSet from FillDataSet, which is logged at Error.
            try
            {
                // Get Default ModulInfo
                DataSet dataSetModulInfo = FillDataSet("SELECT ModuleInfoUpdateLinkLocal, ModulInfoAutoUpdateToken, ModulInfoLicenceLastChange, ModulInfoLicenceCode, ModulInfoLicencedCompanyName, ModulInfoLicencedPointOfContact, ModulInfoLicencedSN, ModulInfoLicencedCustomerID, ModulInfoLicencedValidFrom, ModulInfoLicencedValidTo, ModulInfoMaintananceValidFrom, ModulInfoMaintananceValidTo, ModulInfoActiveFunctionCode FROM ModuleInfo WHERE (ModuleInfoID = 'DB')");

                // Without the 'DB' row there is nothing to copy, so the method falls through to
                // return false.
                if (dataSetModulInfo.Tables[0].Rows.Count > 0)
                {

                    // Same key rule as UpdateModulInfo and GetModulInfo: "DBM-" plus machine name,
                    // at most 250 characters.
                    String dbmStateTmp = "DBM-" + Environment.MachineName;
                    if (dbmStateTmp.Length > 250)
                    {
                        // This should never ever happen as the DB can hold a name length up-to 512 characters
                        dbmStateTmp = dbmStateTmp.Substring(0, 250);
                    }

                    // Get the version of this software:
                    System.Reflection.Assembly thisAssemblyTmp = System.Reflection.Assembly.GetExecutingAssembly();
                    AssemblyName assemblyNameTmp = thisAssemblyTmp.GetName();
                    Version versionTmp = assemblyNameTmp.Version;
                    String assemblyStringTmp = String.Format(System.Convert.ToString(versionTmp));

                    String queryInsertTmp = "INSERT INTO ModuleInfo (ModuleInfoID, ModuleInfoModule, ModuleInfoVersionInstalled, ModuleInfoVersionInternet, ModuleInfoUpdateLinkInternet, ModuleInfoUpdateLinkLocal, ModulInfoAutoUpdateToken, ModuleInfoStatus, ModuleInfoLastContact, ModulInfoLicenceLastChange, ModulInfoLicenceCode, ModulInfoLicencedCompanyName, ModulInfoLicencedPointOfContact, ModulInfoLicencedSN, ModulInfoLicencedCustomerID, ModulInfoLicencedValidFrom, ModulInfoLicencedValidTo, ModulInfoMaintananceValidFrom, ModulInfoMaintananceValidTo,ModulInfoActiveFunctionCode)  VALUES(@ModuleInfoID,'DB-Maintanance',@ModuleInfoVersionInstalled,'','http://www.dalletra.eu/download','http://localhost/download',@ModulInfoAutoUpdateToken,'Up',@ModuleInfoLastContact,@ModulInfoLicenceLastChange,@ModulInfoLicenceCode,@ModulInfoLicencedCompanyName,@ModulInfoLicencedPointOfContact,@ModulInfoLicencedSN,@ModulInfoLicencedCustomerID,@ModulInfoLicencedValidFrom,@ModulInfoLicencedValidTo,@ModulInfoMaintananceValidFrom,@ModulInfoMaintananceValidTo,@ModulInfoActiveFunctionCode)";

                    // This should be fine as we are already connected
                    using (SqlConnection myConnectionModulInfo = new SqlConnection(AppProperties.ConnectionString))
                    {
                        myConnectionModulInfo.Open();

                        SqlCommand scModulInfo = new SqlCommand(queryInsertTmp, myConnectionModulInfo);
                        scModulInfo.Parameters.Add("@ModuleInfoID", SqlDbType.NVarChar, 250).Value = dbmStateTmp;
                        scModulInfo.Parameters.Add("@ModuleInfoVersionInstalled", SqlDbType.NVarChar, 256).Value = assemblyStringTmp;
                        // Each template column is cast to its CLR type; a DBNull in any of them
                        // throws InvalidCastException before the insert runs.
                        scModulInfo.Parameters.Add("@ModulInfoLicenceLastChange", SqlDbType.DateTime).Value = (DateTime)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoLicenceLastChange"];
                        scModulInfo.Parameters.Add("@ModulInfoLicenceCode", SqlDbType.NVarChar, 2048).Value = (String)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoLicenceCode"];
                        scModulInfo.Parameters.Add("@ModulInfoLicencedCompanyName", SqlDbType.NVarChar, 256).Value = (String)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoLicencedCompanyName"];
                        scModulInfo.Parameters.Add("@ModulInfoLicencedPointOfContact", SqlDbType.NVarChar, 256).Value = (String)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoLicencedPointOfContact"];
                        scModulInfo.Parameters.Add("@ModulInfoLicencedSN", SqlDbType.NVarChar, 256).Value = (String)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoLicencedSN"];
                        scModulInfo.Parameters.Add("@ModulInfoLicencedCustomerID", SqlDbType.NVarChar, 32).Value = (String)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoLicencedCustomerID"];
                        scModulInfo.Parameters.Add("@ModulInfoLicencedValidFrom", SqlDbType.DateTime).Value = (DateTime)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoLicencedValidFrom"];
                        scModulInfo.Parameters.Add("@ModulInfoLicencedValidTo", SqlDbType.DateTime).Value = (DateTime)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoLicencedValidTo"];
                        scModulInfo.Parameters.Add("@ModulInfoMaintananceValidFrom", SqlDbType.DateTime).Value = (DateTime)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoMaintananceValidFrom"];
                        scModulInfo.Parameters.Add("@ModulInfoMaintananceValidTo", SqlDbType.DateTime).Value = (DateTime)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoMaintananceValidTo"];
                        scModulInfo.Parameters.Add("@ModulInfoActiveFunctionCode", SqlDbType.Int).Value = (Int32)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoActiveFunctionCode"];
                        scModulInfo.Parameters.Add("@ModuleInfoLastContact", SqlDbType.DateTime).Value = DateTime.UtcNow;
                        // The new row always starts with auto-update off, whatever the template
                        // row holds.
                        scModulInfo.Parameters.Add("@ModulInfoAutoUpdateToken", SqlDbType.Bit).Value = false;

                        // AppProperties is updated before the INSERT runs, so these values stay in
                        // place even when the insert fails or throws.
                        AppProperties.LicenseCode = (String)dataSetModulInfo.Tables[0].Rows[0]["ModulInfoLicenceCode"];
                        AppProperties.ModuleInfoUpdateLinkLocal = ("http://www.dalletra.eu/download");
                        AppProperties.ModulInfoAutoUpdateToken = false;

                        // Only a positive row count yields true; zero affected rows falls through
                        // to the false at the end.
                        if (scModulInfo.ExecuteNonQuery() > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e) {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.Common, "Error creating DBM ModulInfo entry: " + e.Message);
            }
            return false;
        }


        /// <summary>
        /// Writes DBMStatus into the DBMaintanance row with DBMID 1, the only row these methods
        /// touch; returns true if that row exists and was updated, false if it is missing or an
        /// exception occurred, which is logged at Error.
        /// </summary>
        public static bool UpdateDBMaintananceStatus(String DBMStatus)
        {
            String queryDBMaintananceTmp = "UPDATE DBMaintanance set DBMStatus = @DBMStatus WHERE DBMID = @DBMID ";

            try
            {
                // This should be fine as we are already connected
                using (SqlConnection myConnectionDBMaintanance = new SqlConnection(AppProperties.ConnectionString))
                {
                    myConnectionDBMaintanance.Open();

                    // Update DBMaintanance table
                    // --------
                    SqlCommand scDBMaintanance = new SqlCommand(queryDBMaintananceTmp, myConnectionDBMaintanance);
                    scDBMaintanance.Parameters.Add("@DBMStatus", SqlDbType.NVarChar, 256).Value = DBMStatus;
                    scDBMaintanance.Parameters.Add("@DBMID", SqlDbType.Int).Value = 1;
                    if (scDBMaintanance.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.Common, "Error updating UpdateDBMaintananceStatus entry: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Stamps DBMLastRun of the DBMaintanance row with DBMID 1 with the current UTC time,
        /// returning true only if that row was updated.
        /// </summary>
        public static bool UpdateDBMaintananceLastRun()
        {
            String queryDBMaintananceTmp = "UPDATE DBMaintanance set DBMLastRun = @DBMLastRun WHERE DBMID = @DBMID ";

            try
            {
                // This should be fine as we are already connected
                using (SqlConnection myConnectionDBMaintanance = new SqlConnection(AppProperties.ConnectionString))
                {
                    myConnectionDBMaintanance.Open();

                    // Update DBMaintanance table
                    // --------
                    SqlCommand scDBMaintanance = new SqlCommand(queryDBMaintananceTmp, myConnectionDBMaintanance);
                    scDBMaintanance.Parameters.Add("@DBMLastRun", SqlDbType.DateTime, 256).Value = DateTime.UtcNow;
                    scDBMaintanance.Parameters.Add("@DBMID", SqlDbType.Int).Value = 1;
                    if (scDBMaintanance.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.Common, "Error updating UpdateDBMaintananceLastRun entry: " + e.Message);
                return false;
            }

        }

    }
}
