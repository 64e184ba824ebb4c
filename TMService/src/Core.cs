/*
 * Validates an encrypted license code kept in the ModuleInfo table and turns it into runtime
 * feature limits. checkModuleInfoCore polls the table and, when the stored change timestamp
 * differs from AppProperties.LicenceLastChange, copies the new code into AppProperties.LicenceCode
 * and calls updateModuleInfoCore. That method decrypts, parses and checksum-tests the code, writes
 * the result back to ModuleInfo and reports it. checkModulInfoCore re-checks the code already held
 * in AppProperties and also tests its dates. Failed checks fall back to function code 17 and past
 * dates, and AppProperties.OutOfLicenseSend keeps the direct failure message from being sent more
 * than once.
 */
using System.Net.Sockets;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;
using System;

namespace TMService
{
    /// <summary>
    /// Holds no fields of its own; all license state it reads and writes is kept in AppProperties.
    /// </summary>
    class Core
    {
        /// <summary>
        /// Suffix appended to each failure message below, so every one ends with the same request.
        /// </summary>
        private const string addAValidLicense = " Please add a valid DalleTra license! ";
        private const string licWrongVersionMsg = "Wrong Version: Version fits not to this license!" + addAValidLicense;
        private const string licTamperedHashMsg = "Tampered Hash: The hash of your license is not valid!" + addAValidLicense;
        private const string licTamperedCyptMsg = "Tampered Cypt: Decryption was not possible." + addAValidLicense; 
        private const string licToSysOutOfLicMsg = "System out of License: Your DalleTra Suite is out of license!" + addAValidLicense; 
        /// <summary>
        /// Prefix for the success message; the output of showLicenseSettingsInText is appended
        /// after it.
        /// </summary>
        private const string licValidLicAddedMsg = "Valid license added to your DalleTra system. ";

        /// <summary>
        /// Re-validates the license only when the stored change timestamp differs from the cached
        /// one, so an unchanged license is not decrypted again on each poll.
        /// </summary>
        public static void checkModuleInfoCore()
        {
            try
            {
                DataSet myDS;
                DateTime newLicenceLastChange;

                myDS = Common.FillDataSet("SELECT ModulInfoLicenceLastChange, ModulInfoLicenceCode FROM ModuleInfo WHERE (ModuleInfoID = 'DB') ");

                // Only the row with ID 'DB' carries the license; zero or several matching rows
                // leave everything unchanged.
                if (myDS.Tables[0].Rows.Count == 1)
                {
                    // A NULL column yields DBNull, so this cast throws and lands in the catch
                    // below, which counts and logs it without touching the license.
                    newLicenceLastChange = (DateTime)myDS.Tables[0].Rows[0]["ModulInfoLicenceLastChange"];

                    // Any difference, earlier or later, counts as a change; CompareTo returns 0
                    // only for equal values.
                    if (AppProperties.LicenceLastChange.CompareTo(newLicenceLastChange) != 0)
                    {
                        // The timestamp is cached before validation, so a code that fails is not
                        // tried again until the timestamp changes again.
                        AppProperties.LicenceLastChange = newLicenceLastChange;
                        AppProperties.LicenceCode = (string)myDS.Tables[0].Rows[0]["ModulInfoLicenceCode"];
                        // Only spaces are trimmed; tabs or line breaks would stay in the cipher
                        // text passed to DecryptString.
                        AppProperties.LicenceCode = AppProperties.LicenceCode.Trim(' ');
                        updateModuleInfoCore();
                    }
                }
            }
            catch (Exception ex)
            {
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common, "Error getting ModulInfo entry in checkModuleInfo: " + ex.Message);
            }
        }

        /// <summary>
        /// Decrypts AppProperties.LicenceCode, splits it into fields, verifies its checksum and the
        /// build version, then stores and applies the result. LicenceCode must be set before the
        /// call. Any exception, such as a failed decryption or a missing field marker, takes the
        /// catch path, which applies code 17.
        /// </summary>
        private static void updateModuleInfoCore()
        {
            try
            {
				string stringsToHashValidate;
				// Selector 5 yields the key handed to DecryptString.
				string sharedSecret = UpdateStrings(5);

                string decryptedLicLine = DESEncryption.DecryptString(AppProperties.LicenceCode, sharedSecret);

                // Fields are cut by position: the first starts at index 6 and each one ends where
                // the next marker begins. Example: if ', cn=' is at 20, the length is 14, the
                // field is characters 6 to 19, and the index moves to 6 + 14 + 5 = 25, just past
                // the five-character marker. Each added constant below is the length of the marker
                // just found.
                Int32 searchIndex = 6;
                // If a marker is missing, IndexOf gives -1 and the length turns negative, so
                // Substring throws; markers must also appear in this order, because every search
                // starts at the beginning of the line.
                Int32 searchResult = decryptedLicLine.IndexOf(", cn=") - searchIndex;
                string cn_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 5;

                searchResult = decryptedLicLine.IndexOf(", o=") - searchIndex;
                string company_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 4;

                searchResult = decryptedLicLine.IndexOf(", ou=") - searchIndex;
                string ou_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 5;

                searchResult = decryptedLicLine.IndexOf(", c=") - searchIndex;
                string country_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 4;

                searchResult = decryptedLicLine.IndexOf(", subject=") - searchIndex;
                string contact_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 10;

                searchResult = decryptedLicLine.IndexOf(", licenceversion=") - searchIndex;
                string licenceVersion_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 17;

				searchResult = decryptedLicLine.IndexOf(", customerid=") - searchIndex;
				string licenceCustomerID_Check = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 13;
				
                searchResult = decryptedLicLine.IndexOf(", licfrom=") - searchIndex;
                string licenceFrom_Check_string = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 10;

                searchResult = decryptedLicLine.IndexOf(", licto=") - searchIndex;
                string licenceTo_Check_string = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 8;
                // Dates are parsed with DateTime.Parse under the current culture; text that does
                // not parse throws and falls to the catch.
                DateTime licenceTo_Check = DateTime.Parse(licenceTo_Check_string);

				searchResult = decryptedLicLine.IndexOf(", maintfrom=") - searchIndex;
				string maintenanceFrom_Check_string = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 12;
				DateTime maintenanceFrom_Check = DateTime.Parse(maintenanceFrom_Check_string);
				
                searchResult = decryptedLicLine.IndexOf(", maintto=") - searchIndex;
                string maintenanceTo_Check_string = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 10;
                DateTime maintenanceTo_Check = DateTime.Parse(maintenanceTo_Check_string);

                searchResult = decryptedLicLine.IndexOf(", externalip=") - searchIndex;
                string externalIP_Check_string = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 13;
                DateTime externalIP_Check = DateTime.Parse(externalIP_Check_string);

				searchResult = decryptedLicLine.IndexOf(", activatedfunctions=") - searchIndex;
				string activeFunctions_Check = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 21;

				searchResult = decryptedLicLine.IndexOf(", hash=") - searchIndex;
				string licenceHash_Check = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 7;

				searchResult = decryptedLicLine.IndexOf(", sn=") - searchIndex;
				string licenceSN_Check = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 5;
				
				searchResult = decryptedLicLine.IndexOf(", password=") - searchIndex;
				string instPasswordDalleTra_Check = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 11;

				// Everything after ', password=' up to the end of the line.
				string instPasswordStore_Check = decryptedLicLine.Substring(searchIndex);

				// The checksum input is fourteen fields joined without separators; the value
				// before ', sn=' is left out because it is what the result is compared with, and
				// the password fields are left out too. This order, not the parse order, defines
				// the input.
				stringsToHashValidate = cn_Check + company_Check + ou_Check + country_Check + contact_Check + licenceVersion_Check + licenceCustomerID_Check + licenceFrom_Check_string + licenceTo_Check_string + maintenanceFrom_Check_string + maintenanceTo_Check_string + externalIP_Check_string + licenceHash_Check + activeFunctions_Check;
				// Spaces, slashes, colons and dots are removed, so formatting characters inside
				// dates and times do not enter the checksum.
				stringsToHashValidate = stringsToHashValidate.Replace(" ", ""); // Strip " "
				stringsToHashValidate = stringsToHashValidate.Replace("/", ""); // Strip "/"
				stringsToHashValidate = stringsToHashValidate.Replace(":", ""); // Strip ":"
				stringsToHashValidate = stringsToHashValidate.Replace(".", ""); // Strip "."

				// Compared as exact strings, so the stored value must use the same letter case and
				// format that GetMd5Sum returns.
				string licenceHash_Calc = DESEncryption.GetMd5Sum(stringsToHashValidate);

                if (licenceHash_Calc == licenceSN_Check)
                {
                    // Licence is validated here!

                    Assembly asm = Assembly.GetExecutingAssembly();
                    AssemblyName name = asm.GetName();
                    Version ver = name.Version;

                    // Only major and minor count; build and revision are ignored, so a license
                    // made for 3.2 accepts any 3.2.x.y build.
                    string myMayor = ver.Major.ToString();
                    string myMinor = ver.Minor.ToString();

                    // The field parsed before ', customerid=' must equal the running assembly's
                    // 'major.minor' text exactly, for example '3.2'; '3.02' would not match.
                    if (licenceCustomerID_Check == (myMayor + "." + myMinor))
                    {
                        // The field before ', hash=' is the function code; Convert.ToInt32 throws
                        // on non-numeric text, sending control to the catch. Settings apply only
                        // when the database update changes at least one row; otherwise the
                        // message, the UDP notice and setCoreVariables are all skipped and the
                        // earlier limits stay.
                        if (UpdateModulInfoCore(ou_Check, company_Check, instPasswordDalleTra_Check, licenceFrom_Check_string, licenceTo_Check, maintenanceFrom_Check, maintenanceTo_Check, externalIP_Check, Convert.ToInt32(licenceHash_Check)))
                        {
                            Common.sendMessageDirectToQVP6(licValidLicAddedMsg+showLicenseSettingsInText(Convert.ToInt32(licenceHash_Check)));
                            // The UDP notice carries the field parsed before ', password='.
                            callingHome(licValidLicAddedMsg + instPasswordDalleTra_Check);
                            setCoreVariables(Convert.ToInt32(licenceHash_Check));
                        }
                    }
                    else
                    {
                        // On a version mismatch the license is recorded as expired: empty names,
                        // dates one or two days and one or two years in the past, and code 17.
                        Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.Common, licWrongVersionMsg + showLicenseSettingsInText(17));
                        UpdateModulInfoCore("", "", "", "", DateTime.UtcNow.AddDays(-2), DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(-2), DateTime.UtcNow.AddYears(-1), 17);
                        // Once the flag is set, later failures only write the log entry above.
                        if (!AppProperties.OutOfLicenseSend)
                        {
                            Common.sendMessageDirectToQVP6(licWrongVersionMsg + showLicenseSettingsInText(17));
                            AppProperties.OutOfLicenseSend = true;
                        }
                        
                        // 17 unpacks to one host, one TLPP and every feature flag off; see
                        // setCoreVariables.
                        setCoreVariables(17);
                    }
                }
                else
                {
                    // A checksum mismatch takes the same fallback as a version mismatch, with its
                    // own message.
                    Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.Common, licTamperedHashMsg + showLicenseSettingsInText(17));
                    UpdateModulInfoCore("", "", "", "", DateTime.UtcNow.AddDays(-2), DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(-2), DateTime.UtcNow.AddYears(-1), 17);
                    if (!AppProperties.OutOfLicenseSend)
                    {
                        Common.sendMessageDirectToQVP6(licTamperedHashMsg + showLicenseSettingsInText(17));
                        AppProperties.OutOfLicenseSend = true;
                    }
                    
                    setCoreVariables(17);
                }
            }
            catch
            {
                // Reached on any exception in the try block, for example a failed decryption, a
                // missing or misordered marker, an unparsable date or a non-numeric function code.
                Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.Common, licTamperedCyptMsg + showLicenseSettingsInText(17));
                UpdateModulInfoCore("", "", "", "", DateTime.UtcNow.AddDays(-2), DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(-2), DateTime.UtcNow.AddYears(-1), 17);
                if (!AppProperties.OutOfLicenseSend)
                {
                    Common.sendMessageDirectToQVP6(licTamperedCyptMsg + showLicenseSettingsInText(17));
                    AppProperties.OutOfLicenseSend = true;
                }
                
                setCoreVariables(17);
            }
        }

        /// <summary>
        /// Re-validates the license already in AppProperties.LicenceCode and returns true only when
        /// the checksum matches, current UTC time is later than the date parsed before ', licto='
        /// and earlier than the date parsed before ', maintto='. In every other case, including any
        /// exception, it reports the system as out of license, writes past dates and code 17, and
        /// returns false.
        /// </summary>
        public static bool checkModulInfoCore()
        {
            string cn_Check, company_Check, ou_Check;
			string country_Check, contact_Check, licenceVersion_Check, licenceCustomerID_Check;
			string licenceHash_Check, licenceSN_Check, instPasswordDalleTra_Check, instPasswordStore_Check;
            Int32 searchIndex, searchResult;
            string licenceFrom_Check_string, licenceTo_Check_string, maintenanceFrom_Check_string;
            string maintenanceTo_Check_string, externalIP_Check_string;
            string activeFunctions_Check_string;

            string stringsToHashValidate;
            DateTime licenceTo_Check, maintenanceFrom_Check, maintenanceTo_Check, externalIP_Check;

            try
            {
                string sharedSecret = UpdateStrings(5);
                string decryptedLicLine = DESEncryption.DecryptString(AppProperties.LicenceCode, sharedSecret);

                // Parsing and checksum steps repeat updateModuleInfoCore field for field; a change
                // to the license layout has to be made in both places.
                searchIndex = 6;
                searchResult = decryptedLicLine.IndexOf(", cn=") - searchIndex;
                cn_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 5;

                searchResult = decryptedLicLine.IndexOf(", o=") - searchIndex;
                company_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 4;

                searchResult = decryptedLicLine.IndexOf(", ou=") - searchIndex;
                ou_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 5;

                searchResult = decryptedLicLine.IndexOf(", c=") - searchIndex;
                country_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 4;

                searchResult = decryptedLicLine.IndexOf(", subject=") - searchIndex;
                contact_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 10;

                searchResult = decryptedLicLine.IndexOf(", licenceversion=") - searchIndex;
                licenceVersion_Check = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 17;

				searchResult = decryptedLicLine.IndexOf(", customerid=") - searchIndex;
				licenceCustomerID_Check = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 13;
				
                searchResult = decryptedLicLine.IndexOf(", licfrom=") - searchIndex;
                licenceFrom_Check_string = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 10;

                searchResult = decryptedLicLine.IndexOf(", licto=") - searchIndex;
                licenceTo_Check_string = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 8;
                licenceTo_Check = DateTime.Parse(licenceTo_Check_string);

				searchResult = decryptedLicLine.IndexOf(", maintfrom=") - searchIndex;
				maintenanceFrom_Check_string = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 12;
				maintenanceFrom_Check = DateTime.Parse(maintenanceFrom_Check_string);
				
                searchResult = decryptedLicLine.IndexOf(", maintto=") - searchIndex;
                maintenanceTo_Check_string = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 10;
				maintenanceTo_Check = DateTime.Parse(maintenanceTo_Check_string);

                searchResult = decryptedLicLine.IndexOf(", externalip=") - searchIndex;
                externalIP_Check_string = decryptedLicLine.Substring(searchIndex, searchResult);
                searchIndex = searchIndex + searchResult + 13;
                externalIP_Check = DateTime.Parse(externalIP_Check_string);

				searchResult = decryptedLicLine.IndexOf(", activatedfunctions=") - searchIndex;
				activeFunctions_Check_string = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 21;

				searchResult = decryptedLicLine.IndexOf(", hash=") - searchIndex;
				licenceHash_Check = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 7;

				searchResult = decryptedLicLine.IndexOf(", sn=") - searchIndex;
				licenceSN_Check = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 5;
				
				searchResult = decryptedLicLine.IndexOf(", password=") - searchIndex;
				instPasswordDalleTra_Check = decryptedLicLine.Substring(searchIndex, searchResult);
				searchIndex = searchIndex + searchResult + 11;

				instPasswordStore_Check = decryptedLicLine.Substring(searchIndex);

				stringsToHashValidate = cn_Check + company_Check + ou_Check + country_Check + contact_Check + licenceVersion_Check + licenceCustomerID_Check + licenceFrom_Check_string + licenceTo_Check_string + maintenanceFrom_Check_string + maintenanceTo_Check_string + externalIP_Check_string + licenceHash_Check + activeFunctions_Check_string;
				stringsToHashValidate = stringsToHashValidate.Replace(" ", ""); // Strip " "
				stringsToHashValidate = stringsToHashValidate.Replace("/", ""); // Strip "/"
				stringsToHashValidate = stringsToHashValidate.Replace(":", ""); // Strip ":"
				stringsToHashValidate = stringsToHashValidate.Replace(".", ""); // Strip "."

				string licenceHash_Calc = DESEncryption.GetMd5Sum(stringsToHashValidate);

                if (licenceHash_Calc == licenceSN_Check)
                {
                    DateTime myTime = DateTime.UtcNow;

                    // First date test: now must be later than the date parsed before ', licto=';
                    // otherwise control falls through to the failure path.
                    if (myTime.CompareTo(licenceTo_Check) > 0)
                    {
                        DateTime myTime2 = DateTime.UtcNow;

                        // Second date test: now must be earlier than the date parsed before ',
                        // maintto='; the same date drives the reminder below.
                        if (myTime2.CompareTo(maintenanceFrom_Check) < 0)
                        {
                            // Example: 9.6 days left gives TotalDays 9.6, which is within 14, and
                            // the '##' format prints it rounded as '10'; less than half a day
                            // prints no number at all.
                            TimeSpan tsLicenseValid = maintenanceFrom_Check.Subtract(DateTime.UtcNow);
                            double outOfLicenseSoonDays = tsLicenseValid.TotalDays;
                            if (outOfLicenseSoonDays <= 14)
                            {
                                // Only the day of the month is compared, so the reminder goes out
                                // at most once per change of UTC day-of-month during the last 14
                                // days.
                                if (AppProperties.lastOutOfLicenseSoonSend.Day != DateTime.UtcNow.Day)
                                {
                                    Common.sendMessageDirectToQVP6("Your system will be out of license in "+outOfLicenseSoonDays.ToString("##")+" day(s)! Please add valid license!");
                                    AppProperties.lastOutOfLicenseSoonSend = DateTime.UtcNow;
                                }
                            }
                            // The success path applies the function code but writes nothing to the
                            // database.
                            setCoreVariables(Convert.ToInt32(licenceHash_Check));
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            // Every call that did not return true arrives here, whether a test failed or an
            // exception was swallowed by the empty catch above.
            if (!AppProperties.OutOfLicenseSend)
            {
                // Sent on every call while OutOfLicenseSend is false; the flag is set only inside
                // the once-a-day block below.
                callingHome("System out of license.");
            }

            // The error log entry is written once per change of UTC day-of-month, tracked by
            // lastOutOfLicenseSend.
            if (AppProperties.lastOutOfLicenseSend.Day != DateTime.UtcNow.Day)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common, licToSysOutOfLicMsg + showLicenseSettingsInText(17));
                if (!AppProperties.OutOfLicenseSend)
                {
                    Common.sendMessageDirectToQVP6(licToSysOutOfLicMsg + showLicenseSettingsInText(17));
                    AppProperties.OutOfLicenseSend = true;
                }

                AppProperties.lastOutOfLicenseSend = DateTime.UtcNow;
            }

			// Uses local time, unlike the UTC-based fallbacks in updateModuleInfoCore, and sets
			// all four dates to one day ago.
			UpdateModulInfoCore("", "", "", "", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(-1), DateTime.Now.AddDays(-1), DateTime.Now.AddDays(-1),17);
            setCoreVariables(17);

            return false;
        }

		/// <summary>
		/// Writes the given names, dates and function code to ModuleInfo and returns true when at
		/// least one row changed. The statement has no WHERE clause, so every ModuleInfo row
		/// receives the same values. Database errors are counted, logged and reported as false
		/// rather than thrown.
		/// </summary>
		private static bool UpdateModulInfoCore(string o, string cn, string sn, string cid, DateTime licFrom, DateTime licTo, DateTime maintFrom, DateTime maintTo, int activeFunctionCode)
		{
		    string queryString = "UPDATE ModuleInfo " +
																"set ModulInfoLicencedCompanyName = @ModulInfoLicencedCompanyName, " +
																"ModulInfoLicencedPointOfContact = @ModulInfoLicencedPointOfContact, " +
																"ModulInfoLicencedSN = @ModulInfoLicencedSN, " +
																"ModulInfoLicencedCustomerID = @ModulInfoLicencedCustomerID, " +
																"ModulInfoLicencedValidFrom = @ModulInfoLicencedValidFrom, " +
																"ModulInfoLicencedValidTo = @ModulInfoLicencedValidTo, " +
			                                                    "ModulInfoMaintananceValidFrom = @ModulInfoMaintananceValidFrom, " +
			                                                    "ModulInfoMaintananceValidTo = @ModulInfoMaintananceValidTo, " +
                                                                "ModulInfoActiveFunctionCode = @ModulInfoActiveFunctionCode ";

            try
            {
                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = AppProperties.ConnectionString;
                conn.Open();
                SqlCommand cmd = new SqlCommand(queryString, conn);
                cmd.Parameters.Add("@ModulInfoLicencedCompanyName", SqlDbType.NVarChar, 256).Value = o;
                cmd.Parameters.Add("@ModulInfoLicencedPointOfContact", SqlDbType.NVarChar, 256).Value = cn;
                cmd.Parameters.Add("@ModulInfoLicencedSN", SqlDbType.NVarChar, 256).Value = sn;
                cmd.Parameters.Add("@ModulInfoLicencedCustomerID", SqlDbType.NVarChar, 32).Value = cid;
                cmd.Parameters.Add("@ModulInfoLicencedValidFrom", SqlDbType.DateTime).Value = licFrom;
                cmd.Parameters.Add("@ModulInfoLicencedValidTo", SqlDbType.DateTime).Value = licTo;
                cmd.Parameters.Add("@ModulInfoMaintananceValidFrom", SqlDbType.DateTime).Value = maintFrom;
                cmd.Parameters.Add("@ModulInfoMaintananceValidTo", SqlDbType.DateTime).Value = maintTo;
                cmd.Parameters.Add("@ModulInfoActiveFunctionCode", SqlDbType.Int).Value = activeFunctionCode;

                // ExecuteNonQuery returns the affected row count; an empty table gives 0 and thus
                // false.
                if (cmd.ExecuteNonQuery() > 0)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                AppProperties.ErrorCountStoringEventsInDB++;
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common, "Error updating TM ModulInfo entry in UpdateModulInfoCore: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends m as one syslog-style UDP datagram to AppProperties.CallingHomeIP on port 514, the
        /// standard syslog port. UDP gives no delivery confirmation, and any error, such as an
        /// unresolvable address, is ignored.
        /// </summary>
        private static void callingHome(string m)
        {
            UdpClient udp2send = new UdpClient();
            // Syslog priority header placed in front of the text.
            string syslogHeader = "<80>";
            string sendString = syslogHeader + m;
            try
            {
                //Get the connection with the server
                udp2send.Connect(AppProperties.CallingHomeIP, 514);
                //Send the message to the server  
                Byte[] sendBufferUdp = Encoding.ASCII.GetBytes(sendString);
                // ASCII encoding maps each character to one byte, so the string length equals the
                // buffer length; characters outside ASCII become '?'.
                udp2send.Send(sendBufferUdp, sendString.Length);
                udp2send.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unpacks the function code into AppProperties: bits 0-3 give the host limit, bits 4-7 the
        /// TLPP limit, bits 8-11 four on/off flags; higher bits are ignored. Example: 17 is binary
        /// 1 0001, so 17 &amp; 15 = 1, (17 &amp; 240) / 16 = 1, and bits 8-11 are all clear,
        /// leaving every flag false.
        /// </summary>
        private static void setCoreVariables(int activeFunctionCode)
        {
            AppProperties.hostLimitation = activeFunctionCode & 15; // 15 = Mask 0000001111;
            // Dividing by 16 shifts the upper nibble down to a value from 0 to 15; for example 53
            // & 240 = 48, and 48 / 16 = 3.
            AppProperties.TLPPLimitation = (activeFunctionCode & 240) / 16; // 240 = Mask 0000 1111 0000
            // Each flag is true exactly when its single bit is set.
            if ((activeFunctionCode & 256) == 0) // 256 = Mask 01 0000 0000
            {
                AppProperties.enableProcessingEvents = false;
            }
            else
            {
                AppProperties.enableProcessingEvents = true;
            }
            if ((activeFunctionCode & 512) == 0) // 512 = Mask 10 0000 0000
            {
                AppProperties.EnableRTV = false;
            }
            else
            {
                AppProperties.EnableRTV = true;
            }
            if ((activeFunctionCode & 1024) == 0) // 1024 = Mask 100 0000 0000
            {
                AppProperties.enableTXTExport = false;
            }
            else
            {
                AppProperties.enableTXTExport = true;
            }
            if ((activeFunctionCode & 2048) == 0) // 2048 = Mask 1000 0000 0000
            {
                AppProperties.enableExternalProgamsStarts = false;
            }
            else
            {
                AppProperties.enableExternalProgamsStarts = true;
            }
        }

        /// <summary>
        /// Maps a small selector to a fixed string: SQL update text for selectors 1-4, 6 and 7, the
        /// decryption key for 5, and 'ERROR' for anything else. The license methods in this class
        /// use only selector 5.
        /// </summary>
        private static string UpdateStrings(short a)
        {
			switch (a)
			{
                case 1:
                    return "UPDATE TMConfig set " +
                       "TMStartuptime = @TMStartuptime " +
                       "WHERE TMConfigID = 1 ";
			    case 2:
			        return "UPDATE ModuleInfo set " +
			               "ModuleInfoVersionInstalled = @ModuleInfoVersionInstalled, " +
			               "ModuleInfoUpdateLinkInternet = 'http://updates.example/download', " +
                           "ModuleInfoStatus = @ModuleInfoStatus, " +
			               "ModuleInfoLastContact = @ModuleInfoLastContact " +
			               "WHERE ModuleInfoID = @ModuleInfoID ";
			    case 3:
			        return "UPDATE TMConfig set " +
			               "TMStartuptime = @TMStartuptime, " +
			               "TMStatus = @TMStatus " +
			               "WHERE TMConfigID = 1 ";
			    case 4:
			        return "UPDATE TMConfig set TMRTVConfigSessionPW = @TMRTVConfigSessionPW WHERE TMConfigID = 1 ";
			    case 5:
					// Key passed to DESEncryption.DecryptString by both license checks; it must
					// match the key the license codes were encrypted with.
					return "<LICENCE_SHARED_SECRET>";
				case 6:
					return "UPDATE ModuleInfo set " +
																"ModulInfoLicencedCompanyName = @ModulInfoLicencedCompanyName, " +
																"ModulInfoLicencedPointOfContact = @ModulInfoLicencedPointOfContact, " +
																"ModulInfoLicencedSN = @ModulInfoLicencedSN, " +
																"ModulInfoLicencedCustomerID = @ModulInfoLicencedCustomerID, " +
																"ModulInfoLicencedValidFrom = @ModulInfoLicencedValidFrom, " +
																"ModulInfoLicencedValidTo = @ModulInfoLicencedValidTo  ";
                case 7:
                    return "UPDATE TMConfig set TMSharedSecret = @TMSharedSecret WHERE TMConfigID = 1 ";
				// Unknown selectors return this marker rather than throwing.
				default:
					return "ERROR";
			}
		}

        /// <summary>
        /// Builds a readable summary of a function code using the same masks as setCoreVariables; a
        /// zero in the host or TLPP nibble is described as unlimited. Example: 17 yields hosts
        /// limited to 1, TLPPs limited to 1, alternating event saving, and RTV, TXT export and
        /// external program starts all off.
        /// </summary>
        private static string showLicenseSettingsInText(Int32 activeFunctions)
        {
            StringBuilder licValid = new StringBuilder();
            Int32 hosts = activeFunctions & 15;
            Int32 TLPPs = (activeFunctions & 240) / 16;
            
            licValid.Append("License details are: ");
            if (hosts == 0)
            {
                licValid.Append("Unlimited hosts, ");
            }
            else
            {
                licValid.Append("Hosts are limited to " + hosts.ToString() + ", ");
            }
            if (TLPPs == 0)
            {
                licValid.Append("unlimited TLPPs, ");
            }
            else
            {
                licValid.Append("TLPPs are limited to " + TLPPs.ToString() + ", ");
            }
            // With bit 8 clear, the text describes alternating minutes of dropping and saving
            // events.
            if ((activeFunctions & 256) == 0)
            {
                licValid.Append("alternating events saving: 1 min. dropping, 1 min. saving events, ");
            }
            else
            {
                licValid.Append("events will be saved in database, ");
            }
            if ((activeFunctions & 512) == 0)
            {
                licValid.Append("RTV is not enabled, ");
            }
            else
            {
                licValid.Append("RTV enabled, ");
            }
            if ((activeFunctions & 1024) == 0)
            {
                licValid.Append("TXT file export is not enabled, ");
            }
            else
            {
                licValid.Append("TXT file export enabled, ");
            }
            if ((activeFunctions & 2048) == 0)
            {
                // The last entry ends with a period instead of a comma.
                licValid.Append("external program starts is not enabled.");
            }
            else
            {
                licValid.Append("external program starts enabled.");
            }

            return licValid.ToString();

        }
    }
}
