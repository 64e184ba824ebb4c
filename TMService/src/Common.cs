/*
 * Static helpers that do three jobs: slice and decode request bytes, format IPv4 and syslog codes,
 * and read and write the ModuleInfo, TLPPs, TMConfig and QVP6 tables. Each database method opens
 * its own connection from AppProperties.ConnectionString and runs one statement. The
 * bool-returning ones report true only when at least one row was affected or read. Failures are
 * caught and logged through Logging.logMessage, and most also increment
 * AppProperties.ErrorCountStoringEventsInDB instead of throwing. The module-info creation methods
 * read the row with ID 'DB' through FillDataSet and copy its licence fields into a new row. The
 * session-status methods pair the two field-name lookups with UpdateSessionStatusInTMTable, which
 * checks those names before running.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Text;
using System.Data;
using System.Net;
using System.Diagnostics;


namespace TMService
{   
    /// <summary>
    /// Holds no state of its own; every member is static, and shared data flows only through
    /// AppProperties (connection string, licence values, status flag, DB error counter) and the
    /// database itself.
    /// </summary>
    public static class Common
    {
      
       

      

        // fills dataset with query 
        internal static DataSet FillDataSet(string query)
        {
                // The query text is executed exactly as given, which is why GetModulInfoForTM
                // doubles apostrophes before splicing in its ID; the using block closes the
                // connection after Fill, and returning inside it still disposes the connection.
                DataSet data = new DataSet();
                try
                {
                    using (SqlConnection DBConnection = new SqlConnection(AppProperties.ConnectionString))
                    {
                        DBConnection.Open();                    
                        SqlDataAdapter da = new SqlDataAdapter(query, DBConnection);
                        da.Fill(data);
                        return data;
                    }
                } 
                catch (SqlException e)
                {
                    // Only a SqlException becomes a null return, logged at Debug; other exceptions
                    // reach the caller, and this path never touches ErrorCountStoringEventsInDB,
                    // so callers see only the null.
                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.Common,
                            "Error in executing sql command in \"FillDataSet\". The query string was: " + query + " with error message " + e.Message);                             
                    return null;
                }
        }


        // convert string to byte[]
        internal static byte[] StringToByte(string inputstring)
        {
            // Encoding.ASCII writes one byte per char and replaces characters above 127 with '?'
            // (0x3F), so "é" becomes the single byte 0x3F.
            return System.Text.Encoding.ASCII.GetBytes(inputstring);
        }

        // convert UTF8 to string
        internal static String ByteToStringUTF8(byte[] inputByte)
        {
            // Decodes the whole array regardless of how much of it a receive actually filled; a
            // null array throws here.
            string tmpStr = System.Text.Encoding.UTF8.GetString(inputByte,0,inputByte.Length);
            // Trim removes NUL padding only at the two ends, so bytes 0x41 0x00 0x42 0x00 give
            // "A\0B" with the inner NUL kept.
            return tmpStr.Trim('\0');
        }

        // extract control token from byte[]
        internal static string GetControlToken(byte[] inputBytes, int inputBytesLength, int outputLength)
        {
            // Returns empty when fewer valid bytes arrived than the token needs, e.g.
            // inputBytesLength 3 with outputLength 5.
            if (inputBytesLength < outputLength)
            {
                return String.Empty;
            }
            else
            {
                // Copies the first outputLength bytes and decodes them as UTF-8 with NUL padding
                // trimmed; for "HELLOWORLD" and outputLength 5 the result is "HELLO".
                byte[] tmpBytes = new byte[outputLength];
                for (int i = 0; i < outputLength; i++)
                {                    
                    tmpBytes[i] = inputBytes[i];
                }
                return ByteToStringUTF8(tmpBytes);
            }
        }

        // extract control request from byte[]
        internal static string GetRequestedString(byte[] inputBytes, int inputBytesLength)
        {
            // An array shorter than six bytes yields an empty string, so at least one byte always
            // follows the first five.
            if (inputBytes.Length < 6)
            {                
                return String.Empty;
            }
            else
            {
                // Drops the first five bytes and keeps indexes 5 through inputBytesLength-1; for
                // inputBytesLength 9 that is 4 bytes (indexes 5 to 8), decoded as UTF-8 with NUL
                // padding trimmed.
                byte[] tmpBytes = new byte[inputBytesLength - 5];
                
                for (int i = 5; i < inputBytesLength; i++)
                {
                    tmpBytes[i-5] = inputBytes[i];
                }
                return ByteToStringUTF8(tmpBytes);
            }
        }

        // extract control request from byte[]
        internal static byte[] GetRequestedBytes(byte[] inputBytes, int inputBytesLength)
        {
            // Same slicing as GetRequestedString, but the short case is signalled with null rather
            // than an empty string, so callers must check for null.
            if (inputBytes.Length < 6)
            {
                return null;
            }
            else
            {
                // Raw bytes are returned undecoded; inputBytesLength 9 gives a 4-byte array
                // holding indexes 5 to 8.
                byte[] tmpBytes = new byte[inputBytesLength - 5];

                for (int i = 5; i < inputBytesLength; i++)
                {
                    tmpBytes[i - 5] = inputBytes[i];
                }
                return tmpBytes;
            }
        }



        // function converts a string IP address to a long value
        public static long IPStringToLong(string ipAddress)
        {
            // Only space characters are trimmed from both ends before parsing.
            ipAddress = ipAddress.Trim(' ');

            IPAddress ipAddressObj;

            if (System.Net.IPAddress.TryParse(ipAddress, out ipAddressObj))
            {
                // Each long cast comes before the shift, so an octet such as 200 shifted by 24
                // stays positive instead of wrapping into the sign bit of an int.
                return (long)ipAddressObj.GetAddressBytes()[0] << 24 |
                    (long)ipAddressObj.GetAddressBytes()[1] << 16 |
                    (long)ipAddressObj.GetAddressBytes()[2] << 8 |
                     (long)ipAddressObj.GetAddressBytes()[3];
            }
            else
            {
                return 0;
            }
        }

        // function converts a long value to a IP address
        public static string IPToString(long ipaddr)
        {            
            string tmp = "{0}.{1}.{2}.{3}";
            return string.Format(tmp, ((ipaddr >> 24) & 0xFF), ((ipaddr >> 16) & 0xFF), ((ipaddr >> 8) & 0xFF), (ipaddr & 0xFF));
        }
        

     
        /// <summary>
        /// Maps syslog facility codes 0 through 23 to fixed display names; any other byte comes
        /// back as its decimal text, so 24 gives "24".
        /// </summary>
        public static string FacilityToString(byte Facility)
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
                    return Convert.ToString(Facility);
            }
        }

        /// <summary>
        /// Maps syslog severity codes 0 (most severe) through 7 to names; any higher byte comes
        /// back as decimal text, e.g. 9 gives "9".
        /// </summary>
        public static string PrioToString(byte Prio)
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
                    return Convert.ToString(Prio);
            }
        }

        /// <summary>
        /// Builds Length uppercase letters, each from a fresh 4-byte value drawn from the
        /// cryptographic RNG; a Length of zero or less gives an empty string.
        /// </summary>
        private static string getRandomPWString(short Length)
        {
            StringBuilder sb = new StringBuilder();
            using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                byte[] randomBytes = new byte[4];
                for (short i = 0; i < Length; i++)
                {
                    rng.GetBytes(randomBytes);
                    uint randomValue = BitConverter.ToUInt32(randomBytes, 0);
                    // randomValue % 25 lies in 0..24, so the code 65..89 spans 'A' to 'Y'; e.g.
                    // 1000 % 25 = 0 gives 'A' and 1001 gives 'B'.
                    sb.Append(Convert.ToChar(Convert.ToByte(65 + (randomValue % 25))).ToString());
                }
            }
            return Convert.ToString(sb);
        }


        #region TLPP update info functions

        // Test DB connection
        public static string testSQLConnection()
        {
            // Returns the installed version text of the 'DB' row, or "" on any failure, including
            // a missing row (Rows[0] throws) or a DBNull value (the string cast throws).
            string tmpString = "";

            DataSet moduleInfos = new DataSet();
            try
            {
                SqlConnection DBConnection = new SqlConnection(AppProperties.ConnectionString);
                SqlDataAdapter da = new SqlDataAdapter("SELECT ModuleInfoVersionInstalled FROM ModuleInfo WHERE (ModuleInfoID = 'DB')", DBConnection);
                // Fill opens the still-closed connection itself and closes it again when it
                // finishes.
                da.Fill(moduleInfos);
                DBConnection.Close();
                tmpString = (string)moduleInfos.Tables[0].Rows[0]["ModuleInfoVersionInstalled"];
            }
            catch 
            {
                return "";              
            }

            // The connection-status flag is set only on the success path; a failed test returns
            // before this line and leaves the flag as it was.
            AppProperties.SaveEventsToDBSQLConnectionSatus = true;
            return tmpString;
        }


        // Update TLPP status information
        public static bool UpdateTLPPStatusInfo(string TLPPStatus, int TLPPId)
        {            
            // Stamps the row with the current UTC time together with the new status, so the update
            // time always moves with the status.
            string insertStr = "UPDATE TLPPs set TLPPStatus = @TLPPStatus, TLPPLastStaticticalUpdate = @TLPPLastStaticticalUpdate WHERE TLPPID = @TLPPID ";

            try
            {
                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(insertStr, DBConnection);
                    myCommand.Parameters.Add("@TLPPStatus", SqlDbType.NVarChar, 32).Value = TLPPStatus;
                    myCommand.Parameters.Add("TLPPLastStaticticalUpdate", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    myCommand.Parameters.Add("@TLPPID", SqlDbType.Int).Value = TLPPId;

                    // True only when a row with TLPPId exists; an unknown ID returns false with no
                    // log entry and no error count.
                    if (myCommand.ExecuteNonQuery() > 0)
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
                // Any exception, including a failed Open, is counted as a DB error and logged, and
                // the caller only sees false.
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error updating TLPP status: " + e.Message);
                return false;
            }
        }

        // Reset TLPP status information
        public static bool ResetTLPPStatusInfo()
        {
            // No WHERE clause: every TLPP row is set to 'down'; false comes back only when the
            // table is empty or the statement fails.
            string insertStr = "UPDATE TLPPs set TLPPStatus = 'down' ";

            try
            {
                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(insertStr, DBConnection);

                    if (myCommand.ExecuteNonQuery() > 0)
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
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error reseting TLPP status: " + e.Message);
                return false;
            }
        }

        // reset the per-minute event counters of a TLPP
        public static bool ClearTLPPStatictics(int tlppID)
        {
            // Zeroes the received, dropped and forwarded counters plus all eight per-severity
            // counters for one TLPP and records the UTC time of the reset.
            string insertStr = "UPDATE TLPPs set TLPPLastStaticticalUpdate = @TLPPLastStaticticalUpdate, TLPPEventsReceivedLastMin = 0, TLPPEventsDroppedLastMin = 0, TLPPEventsForwardedLastMin = 0, TLPPDebugEventsReceivedLastMin = 0, TLPPInfoEventsReceivedLastMin = 0, TLPPNoticeEventsReceivedLastMin = 0, TLPPWarningEventsReceivedLastMin = 0, TLPPErrorEventsReceivedLastMin = 0, TLPPCriticalEventsReceivedLastMin = 0, TLPPAlertEventsReceivedLastMin = 0, TLPPEmergEventsReceivedLastMin = 0 WHERE TLPPID = @TLPPID ";

            try
            {
                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(insertStr, DBConnection);
                    myCommand.Parameters.Add("TLPPLastStaticticalUpdate", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    myCommand.Parameters.Add("@TLPPID", SqlDbType.Int).Value = tlppID;

                    // An ID that matches no row affects zero rows and yields false without
                    // logging.
                    if (myCommand.ExecuteNonQuery() > 0)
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
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error deleting TLPP statistics: " + e.Message);
                return false;
            }
        }


        // Save modul info
        public static bool UpdateModulTLPPInfo(string moduleStatus, string moduleInfoID)
        {
            // Cuts the ID to 250 characters to match the NVarChar(250) parameter, so two IDs
            // sharing their first 250 characters address the same row.
            if (moduleInfoID.Length > 250)
            {
                moduleInfoID = moduleInfoID.Substring(0, 250);
            }

            // Writes status and last-contact time but leaves ModuleInfoVersionInstalled untouched;
            // the three-argument overload also writes the version.
            string insertStr = "UPDATE ModuleInfo set ModuleInfoUpdateLinkInternet = 'http://www.logvendor.example/download', ModuleInfoStatus = @ModuleInfoStatus, ModuleInfoLastContact = @ModuleInfoLastContact WHERE ModuleInfoID = @ModuleInfoID ";


            try
            {
                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(insertStr, DBConnection);
                    myCommand.Parameters.Add("@ModuleInfoStatus", SqlDbType.NVarChar, 256).Value = moduleStatus;
                    myCommand.Parameters.Add("@ModuleInfoLastContact", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    myCommand.Parameters.Add("@ModuleInfoID", SqlDbType.NVarChar, 250).Value = moduleInfoID;

                    // False when no row has this ID; CreateModulInfoForTLPP is what inserts such a
                    // row.
                    if (myCommand.ExecuteNonQuery() > 0)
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
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error updating TLPP ModulInfo entry (1.): " + e.Message);
                return false;
            }

        }


        // function updates all information in the modul info table
        public static bool UpdateModulTLPPInfo(string moduleStatus, string moduleInfoID, string version)
        {
            // Same 250-character cut as the two-argument overload, so both address the same row
            // for a given ID.
            if (moduleInfoID.Length > 250)
            {
                moduleInfoID = moduleInfoID.Substring(0, 250);
            }

            string insertStr = "UPDATE ModuleInfo set ModuleInfoVersionInstalled = @ModuleInfoVersionInstalled, ModuleInfoUpdateLinkInternet = 'http://www.logvendor.example/download', ModuleInfoStatus = @ModuleInfoStatus, ModuleInfoLastContact = @ModuleInfoLastContact WHERE ModuleInfoID = @ModuleInfoID ";


            try
            {
                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(insertStr, DBConnection);
                    // Also writes the installed version, replacing for example the "x.x.x.x"
                    // placeholder that CreateModulInfoForTLPP inserts.
                    myCommand.Parameters.Add("@ModuleInfoVersionInstalled", SqlDbType.NVarChar, 265).Value = version;               
                    myCommand.Parameters.Add("@ModuleInfoStatus", SqlDbType.NVarChar, 32).Value = moduleStatus;
                    myCommand.Parameters.Add("@ModuleInfoLastContact", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    myCommand.Parameters.Add("@ModuleInfoID", SqlDbType.NVarChar, 250).Value = moduleInfoID;

                    if (myCommand.ExecuteNonQuery() > 0)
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
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error updating TLPP ModulInfo entry (2.): " + e.Message);
                return false;
            }

        }

        // CreateModulInfoForTLPP
        public static bool CreateModulInfoForTLPP(string moduleInfoID)
        {
            try
            {
                // Reads the licence fields of the 'DB' row so the new TLPP row inherits them; if
                // FillDataSet returned null, the Tables access throws and the catch returns false.
                DataSet moduleInfoDB = Common.FillDataSet("SELECT ModuleInfoUpdateLinkLocal, ModulInfoAutoUpdateToken, ModulInfoLicenceLastChange, ModulInfoLicenceCode, ModulInfoLicencedCompanyName, ModulInfoLicencedPointOfContact, ModulInfoLicencedSN, ModulInfoLicencedCustomerID, ModulInfoLicencedValidFrom, ModulInfoLicencedValidTo, ModulInfoMaintananceValidFrom, ModulInfoMaintananceValidTo, ModulInfoActiveFunctionCode FROM ModuleInfo WHERE (ModuleInfoID = 'DB')");                
                // With no 'DB' row the method falls through to false without logging or counting
                // an error.
                if (moduleInfoDB.Tables[0].Rows.Count > 0)
                {
                    string query = "INSERT INTO ModuleInfo (ModuleInfoID, ModuleInfoModule, ModuleInfoVersionInstalled, ModuleInfoVersionInternet, ModuleInfoUpdateLinkInternet, ModuleInfoUpdateLinkLocal, ModulInfoAutoUpdateToken, ModuleInfoStatus, ModuleInfoLastContact, ModulInfoLicenceLastChange, ModulInfoLicenceCode, ModulInfoLicencedCompanyName, ModulInfoLicencedPointOfContact, ModulInfoLicencedSN, ModulInfoLicencedCustomerID, ModulInfoLicencedValidFrom, ModulInfoLicencedValidTo, ModulInfoMaintananceValidFrom, ModulInfoMaintananceValidTo, ModulInfoActiveFunctionCode)  VALUES(@ModuleInfoID,'DalleTra TLPP Process',@ModuleInfoVersionInstalled,'','http://www.logvendor.example/download','http://localhost/download','false','Up',@ModuleInfoLastContact,@ModulInfoLicenceLastChange,@ModulInfoLicenceCode,@ModulInfoLicencedCompanyName,@ModulInfoLicencedPointOfContact,@ModulInfoLicencedSN,@ModulInfoLicencedCustomerID,@ModulInfoLicencedValidFrom,@ModulInfoLicencedValidTo,@ModulInfoMaintananceValidFrom,@ModulInfoMaintananceValidTo,@ModulInfoActiveFunctionCode)";

                    SqlConnection DBConnection = new SqlConnection();
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(query, DBConnection);
                    myCommand.Parameters.Add("@ModuleInfoID", SqlDbType.NVarChar, 250).Value = moduleInfoID;
                    // Inserts the fixed placeholder version "x.x.x.x"; the real version can only
                    // arrive later through the three-argument UpdateModulTLPPInfo.
                    myCommand.Parameters.Add("@ModuleInfoVersionInstalled", SqlDbType.NVarChar, 256).Value = "x.x.x.x";
                    // Each cast throws if the column holds DBNull or a different type, which sends
                    // control to the catch and yields false.
                    myCommand.Parameters.Add("@ModulInfoLicenceLastChange", SqlDbType.DateTime).Value = (DateTime)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicenceLastChange"];
                    myCommand.Parameters.Add("@ModulInfoLicenceCode", SqlDbType.NVarChar, 2048).Value = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicenceCode"];
                    myCommand.Parameters.Add("@ModulInfoLicencedCompanyName", SqlDbType.NVarChar, 256).Value = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedCompanyName"];
                    myCommand.Parameters.Add("@ModulInfoLicencedPointOfContact", SqlDbType.NVarChar, 256).Value = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedPointOfContact"];
                    myCommand.Parameters.Add("@ModulInfoLicencedSN", SqlDbType.NVarChar, 256).Value = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedSN"];
                    myCommand.Parameters.Add("@ModulInfoLicencedCustomerID", SqlDbType.NVarChar, 32).Value = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedCustomerID"];
                    myCommand.Parameters.Add("@ModulInfoLicencedValidFrom", SqlDbType.DateTime).Value = (DateTime)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedValidFrom"];
                    myCommand.Parameters.Add("@ModulInfoLicencedValidTo", SqlDbType.DateTime).Value = (DateTime)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedValidTo"];
                    myCommand.Parameters.Add("@ModulInfoMaintananceValidFrom", SqlDbType.DateTime).Value = (DateTime)moduleInfoDB.Tables[0].Rows[0]["ModulInfoMaintananceValidFrom"];
                    myCommand.Parameters.Add("@ModulInfoMaintananceValidTo", SqlDbType.DateTime).Value = (DateTime)moduleInfoDB.Tables[0].Rows[0]["ModulInfoMaintananceValidTo"];
                    myCommand.Parameters.Add("@ModulInfoActiveFunctionCode", SqlDbType.Int).Value = (int)moduleInfoDB.Tables[0].Rows[0]["ModulInfoActiveFunctionCode"];
                    myCommand.Parameters.Add("@ModuleInfoLastContact", SqlDbType.DateTime).Value = DateTime.UtcNow;

                    // An insert that affects no rows falls through to the final false without a
                    // log entry.
                    if (myCommand.ExecuteNonQuery() > 0)
                    {
                        return true;                        
                    }
                }
            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error creating TLPP ModulInfo entry: " + e.Message);
            }
            return false;
        }

        #endregion

        // GetModulInfoForTM
        public static bool GetModulInfoForTM()
        {

            // TM-MachineName
            string tmString = "TM-" + Environment.MachineName;
            // Builds the same ID that CreateModulInfoForTM and UpdateModulTMInfo use, cut to 250
            // characters to match their NVarChar(250) parameter.
            if (tmString.Length > 250)
            {
                tmString = tmString.Substring(0, 250);
            }

            try
            {
                // The ID is spliced into the SQL text, so each apostrophe is doubled to stay
                // inside the literal: "TM-A'B" becomes 'TM-A''B'.
                DataSet moduleInfoDB = Common.FillDataSet("SELECT ModulInfoLicenceLastChange, ModulInfoLicenceCode, ModuleInfoUpdateLinkLocal, ModulInfoAutoUpdateToken FROM ModuleInfo WHERE (ModuleInfoID = '" + tmString.Replace("'", "''") + "')");
                // No row for this machine returns false without logging; CreateModulInfoForTM
                // inserts a row under this same ID.
                if (moduleInfoDB.Tables[0].Rows.Count > 0)
                {
                    // Copies the licence and update settings into AppProperties; a DBNull in any
                    // of these columns makes its cast throw, leaving the earlier fields already
                    // assigned.
                    AppProperties.LicenceLastChange = (DateTime)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicenceLastChange"];
                    AppProperties.LicenceCode = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicenceCode"];
                    // Leading and trailing spaces are stripped from the stored licence code.
                    AppProperties.LicenceCode = AppProperties.LicenceCode.Trim(' ');                    
                    AppProperties.ModuleInfoUpdateLinkLocal = (string)moduleInfoDB.Tables[0].Rows[0]["ModuleInfoUpdateLinkLocal"];
                    AppProperties.ModulInfoAutoUpdateToken = (bool)moduleInfoDB.Tables[0].Rows[0]["ModulInfoAutoUpdateToken"];
                    return true;                    
                }
            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error getting ModulInfo entry: " + e.Message);
            }
            return false;
        }

        // CreateModulInfoForTM
        public static bool CreateModulInfoForTM()
        {
            try
            {

                // Same 'DB' source row as CreateModulInfoForTLPP; a null DataSet or a missing row
                // ends in false.
                DataSet moduleInfoDB = Common.FillDataSet("SELECT ModuleInfoUpdateLinkLocal, ModulInfoAutoUpdateToken, ModulInfoLicenceLastChange, ModulInfoLicenceCode, ModulInfoLicencedCompanyName, ModulInfoLicencedPointOfContact, ModulInfoLicencedSN, ModulInfoLicencedCustomerID, ModulInfoLicencedValidFrom, ModulInfoLicencedValidTo, ModulInfoMaintananceValidFrom, ModulInfoMaintananceValidTo, ModulInfoActiveFunctionCode FROM ModuleInfo WHERE (ModuleInfoID = 'DB')");
                
                if (moduleInfoDB.Tables[0].Rows.Count > 0)
                {
                    // TM-MachineName
                    string tmString = "TM-" + Environment.MachineName;
                    if (tmString.Length > 250)
                    {
                        tmString = tmString.Substring(0, 250);
                    }
                    
                    //get TM version
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    System.Reflection.AssemblyName assemblyName = assembly.GetName();
                    System.Version verison = assemblyName.Version;
                    string version = string.Format(Convert.ToString(verison));                   
                    
                    string query = "INSERT INTO ModuleInfo (ModuleInfoID, ModuleInfoModule, ModuleInfoVersionInstalled, ModuleInfoVersionInternet, ModuleInfoUpdateLinkInternet, ModuleInfoUpdateLinkLocal, ModulInfoAutoUpdateToken, ModuleInfoStatus, ModuleInfoLastContact, ModulInfoLicenceLastChange, ModulInfoLicenceCode, ModulInfoLicencedCompanyName, ModulInfoLicencedPointOfContact, ModulInfoLicencedSN, ModulInfoLicencedCustomerID, ModulInfoLicencedValidFrom, ModulInfoLicencedValidTo, ModulInfoMaintananceValidFrom, ModulInfoMaintananceValidTo, ModulInfoActiveFunctionCode)  VALUES(@ModuleInfoID,'DalleTra TM Process',@ModuleInfoVersionInstalled,'','http://www.logvendor.example/download','http://localhost/download','false','Up',@ModuleInfoLastContact,@ModulInfoLicenceLastChange,@ModulInfoLicenceCode,@ModulInfoLicencedCompanyName,@ModulInfoLicencedPointOfContact,@ModulInfoLicencedSN,@ModulInfoLicencedCustomerID,@ModulInfoLicencedValidFrom,@ModulInfoLicencedValidTo,@ModulInfoMaintananceValidFrom,@ModulInfoMaintananceValidTo,@ModulInfoActiveFunctionCode)";
                   
                    SqlConnection DBConnection = new SqlConnection();
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(query, DBConnection);
                    // The ID is passed as a parameter here, so no apostrophe doubling is needed
                    // unlike in GetModulInfoForTM.
                    myCommand.Parameters.Add("@ModuleInfoID", SqlDbType.NVarChar, 250).Value = tmString;
                    myCommand.Parameters.Add("@ModuleInfoVersionInstalled", SqlDbType.NVarChar, 256).Value = version;
                    myCommand.Parameters.Add("@ModulInfoLicenceLastChange", SqlDbType.DateTime).Value = (DateTime)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicenceLastChange"];
                    myCommand.Parameters.Add("@ModulInfoLicenceCode", SqlDbType.NVarChar, 2048).Value = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicenceCode"];
                    myCommand.Parameters.Add("@ModulInfoLicencedCompanyName", SqlDbType.NVarChar, 256).Value = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedCompanyName"];
                    myCommand.Parameters.Add("@ModulInfoLicencedPointOfContact", SqlDbType.NVarChar, 256).Value = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedPointOfContact"];
                    myCommand.Parameters.Add("@ModulInfoLicencedSN", SqlDbType.NVarChar, 256).Value = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedSN"];
                    myCommand.Parameters.Add("@ModulInfoLicencedCustomerID", SqlDbType.NVarChar, 32).Value = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedCustomerID"];
                    myCommand.Parameters.Add("@ModulInfoLicencedValidFrom", SqlDbType.DateTime).Value = (DateTime)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedValidFrom"];
                    myCommand.Parameters.Add("@ModulInfoLicencedValidTo", SqlDbType.DateTime).Value = (DateTime)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicencedValidTo"];
                    myCommand.Parameters.Add("@ModulInfoMaintananceValidFrom", SqlDbType.DateTime).Value = (DateTime)moduleInfoDB.Tables[0].Rows[0]["ModulInfoMaintananceValidFrom"];
                    myCommand.Parameters.Add("@ModulInfoMaintananceValidTo", SqlDbType.DateTime).Value = (DateTime)moduleInfoDB.Tables[0].Rows[0]["ModulInfoMaintananceValidTo"];
                    myCommand.Parameters.Add("@ModulInfoActiveFunctionCode", SqlDbType.Int).Value = (int)moduleInfoDB.Tables[0].Rows[0]["ModulInfoActiveFunctionCode"];
                    myCommand.Parameters.Add("@ModuleInfoLastContact", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    
                    // AppProperties are assigned before the insert runs, so they hold these values
                    // even when the insert throws or affects no rows.
                    AppProperties.LicenceCode = (string)moduleInfoDB.Tables[0].Rows[0]["ModulInfoLicenceCode"];
                    AppProperties.ModuleInfoUpdateLinkLocal = @"http://www.logvendor.example/download";
                    AppProperties.ModulInfoAutoUpdateToken = false;

                    // True only when the new row was written; a duplicate ID or other database
                    // error goes to the catch.
                    if (myCommand.ExecuteNonQuery() > 0)
                    {
                        return true;                        
                    }
                }
            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error creating TM ModulInfo entry: " + e.Message);
            }
            return false;
        }


        // function updates all information in the modul info table
        public static bool UpdateModulTMInfo(string moduleStatus)
        {
            // TM-MachineName
            string tmString = "TM-" + Environment.MachineName;
            // Same 250-character machine ID as GetModulInfoForTM and CreateModulInfoForTM, so all
            // three address one row.
            if (tmString.Length > 250)
            {
                tmString = tmString.Substring(0, 250);
            }
            
            //get TM version
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The version is re-read from the running assembly on every call, so a rebuilt service
            // writes its new version at the next update.
            System.Reflection.AssemblyName assemblyName = assembly.GetName();
            System.Version verison = assemblyName.Version;
            string version = string.Format(Convert.ToString(verison));

            string insertStr = "UPDATE ModuleInfo set ModuleInfoVersionInstalled = @ModuleInfoVersionInstalled, ModuleInfoUpdateLinkInternet = 'http://www.logvendor.example/download', ModuleInfoStatus = @ModuleInfoStatus, ModuleInfoLastContact = @ModuleInfoLastContact WHERE ModuleInfoID = @ModuleInfoID ";


            try
            {
                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(insertStr, DBConnection);
                    myCommand.Parameters.Add("@ModuleInfoVersionInstalled", SqlDbType.NVarChar, 256).Value = version;
                    myCommand.Parameters.Add("@ModuleInfoStatus", SqlDbType.NVarChar, 256).Value = moduleStatus;
                    myCommand.Parameters.Add("@ModuleInfoLastContact", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    myCommand.Parameters.Add("@ModuleInfoID", SqlDbType.NVarChar, 250).Value = tmString;

                    // False when no TM row exists yet for this machine, without logging.
                    if (myCommand.ExecuteNonQuery() > 0)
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
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error updating TM ModulInfo entry: " + e.Message);
                return false;
            }

        }


        #region TM info function

        // update information in the TM config
        
        // update TM startup time and status
        public static bool UpdateTMConfigTMStartuptime(string TMStatus)
        {
            // Only row TMConfigID = 1 is touched; every TMConfig method here returns false when
            // that row is absent.
            string insertStr = "UPDATE TMConfig set TMStartuptime = @TMStartuptime, TMStatus = @TMStatus WHERE TMConfigID = 1 ";

            try
            {
                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(insertStr, DBConnection);
                    // Startup time is stored in UTC, like every timestamp this class writes.
                    myCommand.Parameters.Add("@TMStartuptime", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    myCommand.Parameters.Add("@TMStatus", SqlDbType.NVarChar, 32).Value = TMStatus;

                    if (myCommand.ExecuteNonQuery() > 0)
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
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error updating TMStartuptime in TMConfig. " + e.Message);
                return false;                
            }
        }

        // update RTV ip address
        public static bool UpdateTMConfigTMRTVRealIP(string TMRTVConfigRealIP)
        {
            string insertStr = "UPDATE TMConfig set TMRTVBindToIPReal = @TMRTVBindToIPReal WHERE TMConfigID = 1 ";

            try
            {
                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(insertStr, DBConnection);
                    myCommand.Parameters.Add("@TMRTVBindToIPReal", SqlDbType.NVarChar, 15).Value = TMRTVConfigRealIP;

                    if (myCommand.ExecuteNonQuery() > 0)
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
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error updating TMRTVBindToIPReal in TMConfig. " + e.Message);
                return false;
            }
        }

        // update RTV session pw
        public static bool UpdateTMConfigTMRTVConfigSessionPW()
        {            
            // Each call replaces the stored value with a fresh 16-letter random string from
            // getRandomPWString.
            string insertStr = "UPDATE TMConfig set TMRTVConfigSessionPW = @TMRTVConfigSessionPW WHERE TMConfigID = 1 ";

            try
            {
                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(insertStr, DBConnection);
                    // The generated value is not returned, so other code must read it back from
                    // TMConfig to learn it.
                    myCommand.Parameters.Add("@TMRTVConfigSessionPW", SqlDbType.NVarChar, 128).Value = getRandomPWString(16);

                    if (myCommand.ExecuteNonQuery() > 0)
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
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error updating TMRTVConfigSessionPW in TMConfig. " + e.Message);
                return false;
            }
        }        

        // cleanUpAllSessionStatus
        public static bool CleanUpAllSessionStatusTMInfo()
        {

            try
            {
                // Clears all 16 session flags and 16 multicast flags (suffixes 0 to 9 then A to
                // F), the same columns the two field-name functions below return.
                string insertStr = "UPDATE TMConfig set TMSession0='false',TMMulicastSession0='false',TMSession1='false',TMMulicastSession1='false',"+
                        "TMSession2='false',TMMulicastSession2='false',TMSession3='false',TMMulicastSession3='false',"+
                        "TMSession4='false',TMMulicastSession4='false',TMSession5='false',TMMulicastSession5='false',"+
                        "TMSession6='false',TMMulicastSession6='false',TMSession7='false',TMMulicastSession7='false',"+
                        "TMSession8='false',TMMulicastSession8='false',TMSession9='false',TMMulicastSession9='false',"+
                        "TMSessionA='false',TMMulicastSessionA='false',TMSessionB='false',TMMulicastSessionB='false',"+
                        "TMSessionC='false',TMMulicastSessionC='false',TMSessionD='false',TMMulicastSessionD='false',"+
                        "TMSessionE='false',TMMulicastSessionE='false',TMSessionF='false',TMMulicastSessionF='false'"+
                        " WHERE TMConfigID = 1 ";

                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(insertStr, DBConnection);

                    // False when row 1 is missing; failures are logged and counted like the other
                    // TMConfig updates.
                    if (myCommand.ExecuteNonQuery() > 0)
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
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error cleaning up RTV session status information in TMConfig. " + e.Message);
                return false;
            }                        
        }

        // checks that a field name holds only letters, digits and underscores
        private static bool IsPlainFieldName(string fieldName)
        {
            // Null or empty names are rejected before any character check.
            if (String.IsNullOrEmpty(fieldName))
            {
                return false;
            }
            foreach (char c in fieldName)
            {
                // Allows only ASCII letters, digits and underscore, because the names are spliced
                // into SQL text; "TMSession0" passes, while "TMSession0;x" and "" fail.
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'))
                {
                    return false;
                }
            }
            return true;
        }

        // updateSessionStatus in TM table
        public static bool UpdateSessionStatusInTMTable(bool SessionStatus, bool MCStatus, string FieldSessionStatus, string FilesMCStatus)
        {
            // The field names serve as both column and parameter names: "TMSession3" and
            // "TMMulicastSession3" give "UPDATE TMConfig set TMSession3 = @TMSession3,
            // TMMulicastSession3 = @TMMulicastSession3 WHERE TMConfigID = 1"; nothing is executed
            // before the check below.
            string insertStr = "UPDATE TMConfig set "+ FieldSessionStatus +" = @" + FieldSessionStatus + ", "+ FilesMCStatus +" = @" + FilesMCStatus +" WHERE TMConfigID = 1 ";

            try
            {
                // An out-of-range session ID reaches here as "" from the lookup functions, fails
                // the check, is logged and counted, and returns false.
                if (!IsPlainFieldName(FieldSessionStatus) || !IsPlainFieldName(FilesMCStatus))
                {
                    AppProperties.ErrorCountStoringEventsInDB++;
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                            "Error updating TMConfig with RTV status information: invalid field name");
                    return false;
                }

                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(insertStr, DBConnection);
                    SqlParameter paramSessionSatus = new SqlParameter();
                    // Each bool is sent as a Bit parameter whose name matches its column.
                    paramSessionSatus = myCommand.Parameters.Add("@" + FieldSessionStatus, SqlDbType.Bit);
                    paramSessionSatus.Value = SessionStatus;
                    SqlParameter paramMCStatus = new SqlParameter();
                    paramMCStatus = myCommand.Parameters.Add("@" + FilesMCStatus, SqlDbType.Bit);
                    paramMCStatus.Value = MCStatus;

                    if (myCommand.ExecuteNonQuery() > 0)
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
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error updating TMConfig with RTV status information: " + e.Message);                
                return false;
            }
        } 

        // getTMSessionStatusFieldName
        public static string returnTMSessionStatusFieldName(int SessionID)
        {
            // Maps 0 to 15 onto a hex-digit suffix, e.g. 10 gives "TMSessionA"; any other ID gives
            // "", which UpdateSessionStatusInTMTable rejects.
            switch (SessionID)
            {
                case 0:
                    return "TMSession0";
                case 1:
                    return "TMSession1";
                case 2:
                    return "TMSession2";
                case 3:
                    return "TMSession3";
                case 4:
                    return "TMSession4";
                case 5:
                    return "TMSession5";
                case 6:
                    return "TMSession6";
                case 7:
                    return "TMSession7";
                case 8:
                    return "TMSession8";
                case 9:
                    return "TMSession9";
                case 10:
                    return "TMSessionA";
                case 11:
                    return "TMSessionB";
                case 12:
                    return "TMSessionC";
                case 13:
                    return "TMSessionD";
                case 14:
                    return "TMSessionE";
                case 15:
                    return "TMSessionF";
                default:                    
                    return "";
            }
        }

        // getTMsessionMCStatFielsName
        public static string returnTMsessionMCStatFielsName(int SessionID)
        {
            // Same numbering as returnTMSessionStatusFieldName, so one SessionID selects a
            // matching pair, e.g. 15 gives "TMMulicastSessionF".
            switch (SessionID)
            {
                case 0:
                    return "TMMulicastSession0"; 
                case 1:
                    return "TMMulicastSession1"; 
                case 2:
                    return "TMMulicastSession2"; 
                case 3:
                    return "TMMulicastSession3"; 
                case 4:
                    return "TMMulicastSession4"; 
                case 5:
                    return "TMMulicastSession5"; 
                case 6:
                    return "TMMulicastSession6"; 
                case 7:
                    return "TMMulicastSession7"; 
                case 8:
                    return "TMMulicastSession8"; 
                case 9:
                    return "TMMulicastSession9"; 
                case 10:
                    return "TMMulicastSessionA"; 
                case 11:
                    return "TMMulicastSessionB"; 
                case 12:
                    return "TMMulicastSessionC"; 
                case 13:
                    return "TMMulicastSessionD"; 
                case 14:
                    return "TMMulicastSessionE"; 
                case 15:
                    return "TMMulicastSessionF"; 
                default:                    
                    return "";
            }
        }              
        
        #endregion
        
        #region QVP6 section

        // sendMessageDirectToQVP6
        public static void sendMessageDirectToQVP6(string Note)
        {
            // A null Note throws on the length check, before the try block, so that exception
            // reaches the caller instead of being logged.
            string noteString = Note;
            // Keeps 2045 characters and appends three dots, giving at most 2048 to match the
            // parameter size; a 3000-character note becomes 2048 characters.
            if (noteString.Length > 2045)
            {
                noteString = noteString.Substring(0, 2045) + "...";
            }

            try
            {
                // New entries are written with the acknowledge flag false and a sound value of 0;
                // only the UTC date and the note text vary.
                string query = "INSERT INTO QVP6 (QVP6InfoDate, QVP6Acknowlege, QVP6Info, QVP6Sound) VALUES (@QVP6InfoDate, 'false', @QVP6Info, '0')";

                using (SqlConnection DBConnection = new SqlConnection())
                {
                    DBConnection.ConnectionString = AppProperties.ConnectionString;
                    DBConnection.Open();
                    SqlCommand myCommand = new SqlCommand(query, DBConnection);
                    myCommand.Parameters.Add("@QVP6InfoDate", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    myCommand.Parameters.Add("@QVP6Info", SqlDbType.NVarChar, 2048).Value = noteString;
                    // The affected-row count is ignored; the method reports nothing, and failures
                    // are only logged and counted.
                    myCommand.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common,
                        "Error writting a new QVP6 entry (senMessageDirectToQVP6): " + e.Message);
            }
        }

        #endregion
        
    }


}
