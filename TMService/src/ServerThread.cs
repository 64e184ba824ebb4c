/*
 * Serves TLPP clients over TCP and streams real-time events over UDP. Each
 * ServerThreadConfigOneTCPSession starts its own worker thread when it is constructed. The worker
 * sends a CONN greeting with the assembly's major and minor version, then reads requests whose
 * leading control token picks the handler. AUTH: must succeed first; after that, UPDT:, FLTR:,
 * EROR: and STAT: answer with configuration XML, serialized filter details or short
 * acknowledgements, using the database through AppProperties, Common and Logging. RTVSender runs
 * separately: it drains one session slot's event buffer to a UDP receiver until the shared
 * RTVConfigBlock entry for that slot ends the session, then resets that entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Data;
using System.Reflection;
using Messages;
using TLPPService;



namespace TMService
{
    /// <summary>
    /// One configuration session for one accepted TcpClient; the session owns that connection and
    /// closes it when its worker loop ends.
    /// </summary>
    class ServerThreadConfigOneTCPSession
    {
        /// <summary>
        /// Checked before every pass of the read loop; once true, the loop ends within about one
        /// 500 ms read timeout plus the 50 ms pause.
        /// </summary>
        public bool stop = false;
        /// <summary>
        /// True from the start of the worker until after the connection is closed, so other code
        /// can poll whether this session is still alive.
        /// </summary>
        public bool running = false;

        private TcpClient connection;

        /// <summary>
        /// The connection is assigned before the thread starts because the worker reads it
        /// immediately; the Thread object itself is not kept, so stop and running are the only
        /// handles to the session.
        /// </summary>
        public ServerThreadConfigOneTCPSession(TcpClient connection)
        {
            this.connection = connection;
            Thread thread = new Thread(new ThreadStart(ServerWorkerTheadConfig));
            thread.Start();
        }


        /// <summary>
        /// Worker loop of the session: greeting, then one request per successful Read, dispatched
        /// by control token, until a protocol error, a closed peer, stop, or 90 seconds without a
        /// completed Read.
        /// </summary>
        public void ServerWorkerTheadConfig()
        {
            byte[] readBuffer;
            DataSet tlppDataSet;


            String TLPPFilterDetailsXML = String.Empty;

            Hashtable TLPPAuthenticationXML;
            string requestedStr = String.Empty;
            string tLPPID;
            string changeInTLPPConfigStr;
            int positionOfSeperator;
            DateTime changeInTLPPConfig;
            int[] filterDetailIDs;
            bool[] filterDetailsAnds;
            int validFilters;
            string filterDetailIDStr;
            int authenticatedTLPPID = 0;   // TLPPID of this session's AUTH:, 0 = not authenticated


            // Start of the 90-second idle limit checked in the loop condition; it is refreshed
            // after every Read that returns without throwing.
            DateTime connectionLastActivityTimeStamp = DateTime.Now;

            running = true;

            IPEndPoint remoteEndPoint = null;
            NetworkStream networkStream = null;
            bool stayInLoop = true;   // controls the looping for the config session loop

            try
            {
                // get IP address
                remoteEndPoint = (IPEndPoint)connection.Client.RemoteEndPoint;

                // set timeout values for NS acess
                connection.ReceiveTimeout = 500;
                // With these timeouts a Read that gets no data throws after 500 ms, so the loop
                // wakes regularly to recheck stop and the idle limit instead of blocking on a
                // silent client.
                connection.SendTimeout = 500;

                //get the network stream for sending and receiving of data in this class instance
                networkStream = connection.GetStream();


                Assembly assembly = Assembly.GetExecutingAssembly();
                AssemblyName assemblyName = assembly.GetName();
                Version version = assemblyName.Version;

                string connectMessage = "CONN:" + version.Major.ToString() + "." + version.Minor.ToString();
                readBuffer = ASCIIEncoding.ASCII.GetBytes(connectMessage);
                // The string length is used as the byte count; ASCII encoding gives one byte per
                // character here.
                networkStream.Write(readBuffer, 0, connectMessage.Length);
            }
            catch
            {
                // the client is gone before the welcome message: no session, close below
                stayInLoop = false;
            }


            // A Read that times out throws, lands in the empty catch and sleeps, so a silent
            // client leaves after 90 seconds, while stop or stayInLoop end the loop at the next
            // check.
            while (((stayInLoop) && (!stop) && ((DateTime.Now.Subtract(connectionLastActivityTimeStamp)).TotalSeconds < 90)))
            {
                try
                {
                    // Each successful Read is handled as exactly one complete request, starting
                    // with its control token.
                    readBuffer = new Byte[connection.ReceiveBufferSize];
                    Int32 bytes = networkStream.Read(readBuffer, 0, readBuffer.Length);  // read buffer == blockingcall
                    connectionLastActivityTimeStamp = DateTime.Now;

                    if (bytes > 0)
                    {
                        // The token is compared with five-character strings such as "AUTH:", and
                        // the handlers extract the rest of the request as a string or as bytes.
                        String controlToken = Common.GetControlToken(readBuffer, bytes, 5);

                        // before AUTH: (the TLPP's ConfigNetworkClient sends it first) every request is a protocol error
                        if ((authenticatedTLPPID == 0) && (controlToken != "AUTH:"))
                            controlToken = String.Empty;

                        switch (controlToken)
                        {
                            // The payload is parsed into a table with TLPPID, Password and
                            // TimeStamp keys; the ID and password must match one row of TLPPs.
                            case "AUTH:":
                                
                                //      AUTH REQUEST
                                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadConfig, "Authentication request from TLPP client received (Config Session) " + remoteEndPoint.Address + ":" + remoteEndPoint.Port + ".");


                                requestedStr = Common.GetRequestedString(readBuffer, bytes);
                                TLPPAuthenticationXML = AppProperties.ReadTLPPAuthonticationXml(requestedStr);
                                // The client's values are bound as parameters and not placed in
                                // the SQL text.
                                string authQuery = "SELECT * FROM TLPPs WHERE TLPPID = @TLPPID AND TLPPSessionPassword = @Password";
                                tlppDataSet = FillDataSetWithParameters(authQuery,
                                    new System.Data.SqlClient.SqlParameter("@TLPPID", Convert.ToString(TLPPAuthenticationXML["TLPPID"])),
                                    new System.Data.SqlClient.SqlParameter("@Password", Convert.ToString(TLPPAuthenticationXML["Password"])));

                                // Exactly one matching row authenticates the session and returns
                                // the TLPP's information XML; any other row count answers "WRONG
                                // INFORMATION" and leaves authenticatedTLPPID unchanged.
                                if (tlppDataSet.Tables[0].Rows.Count == 1)
                                {
                                    TLPPFilterDetailsXML = AppProperties.GenerateTLPPInformationXml(tlppDataSet);
                                    readBuffer = Common.StringToByte(TLPPFilterDetailsXML);
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadConfig, "New TLPP client authenticated (Config Session) from " + remoteEndPoint.Address + ":" + remoteEndPoint.Port + ".");

                                    // UPDT: and FLTR: compare their requested ID with this value,
                                    // so an authenticated session can only read the configuration
                                    // of its own TLPP.
                                    authenticatedTLPPID = (int)tlppDataSet.Tables[0].Rows[0]["TLPPID"];
                                    // The TimeStamp is parsed here, outside checkDateTimeDiff's
                                    // own catch, so a value that does not parse skips the reply
                                    // write below and ends in the loop's catch.
                                    checkDateTimeDiff(DateTime.Parse(TLPPAuthenticationXML["TimeStamp"].ToString()), Convert.ToInt32(TLPPAuthenticationXML["TLPPID"]));
                                }
                                else
                                {
                                    // the answer the TLPP waits for (TLPPService ConfigNetworkClient.AuthenticateWithTM)
                                    readBuffer = Common.StringToByte("WRONG INFORMATION");
                                }
                                // The reply is written for both outcomes, either the XML or the
                                // rejection text.
                                networkStream.Write(readBuffer, 0, readBuffer.Length);
                                tlppDataSet.Clear();
                                TLPPFilterDetailsXML = String.Empty;

                                break; //  case "AUTH:" 




                            // The payload has the form "ID,timestamp": "12,<time>" gives tLPPID
                            // "12" and the rest as a DateTime. Without a comma, IndexOf returns -1
                            // and Substring throws, so the request gets no reply.
                            case "UPDT:":

                                requestedStr = Common.GetRequestedString(readBuffer, bytes);
                                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadConfig, "Update request for configuration from TLPP client received " + requestedStr + " from " + remoteEndPoint.Address + ":" + remoteEndPoint.Port + ".");

                                // strip tlpp-id and timestamp
                                positionOfSeperator = requestedStr.IndexOf(",");
                                tLPPID = requestedStr.Substring(0, positionOfSeperator);
                                changeInTLPPConfigStr = requestedStr.Substring(positionOfSeperator + 1);
                                // The client's last known configuration change time, compared
                                // below with the database value.
                                changeInTLPPConfig = DateTime.Parse(changeInTLPPConfigStr);

                                string queryUpdate = "SELECT TLPPID,TLPPChangeInTLPPConfig,TLPPName,TLPPGroup,TLPPFilterDetails,TLPPSessionPassword,TLPPSyslogFormatRfc5424only,TLPPSyslogFormatRfc3164only,TLPPSyslogFormatAuto,TLPPTransmitHashOn,TLPPTransmitEncrytionOn,TLPPTransmitCompressOn,TLPPudpActive,TLPPudpReceiverIP,TLPPupdReceiverPort,TLPPtcpActive,TLPPtcpReceiverIP,TLPPtcpReceiverPort,TLPPtcpTLSOn,TLPPtcpTLSCertLocalMachineStore,TLPPtcpTLSCertSelfSigned,TLPPtcpTLSClientCertRequired,TLPPtcpTLSClientCertCheckRevocation,TLPPEventMinAlarm,TLPPEventMaxAlarm,TLPPEventDOSAttack,TLPPAutomaticDeletionOffset FROM TLPPs WHERE TLPPID = @TLPPID ";


                                tlppDataSet = FillDataSetWithParameters(queryUpdate, new System.Data.SqlClient.SqlParameter("@TLPPID", tLPPID));
                                // The row must exist and belong to the authenticated TLPP;
                                // otherwise the failure is only logged and the client receives no
                                // reply to this request.
                                if ((tlppDataSet.Tables[0].Rows.Count == 1) && ((int)tlppDataSet.Tables[0].Rows[0]["TLPPID"] == authenticatedTLPPID))
                                {
                                    // Full configuration XML goes out only when the database
                                    // change time is strictly newer; an equal or older value
                                    // answers "NOUP:".
                                    if ((DateTime)tlppDataSet.Tables[0].Rows[0]["TLPPChangeInTLPPConfig"] > changeInTLPPConfig)
                                    {
                                        TLPPFilterDetailsXML = AppProperties.GenerateTLPPInformationXml(tlppDataSet);
                                        readBuffer = Common.StringToByte(TLPPFilterDetailsXML);
                                        networkStream.Write(readBuffer, 0, readBuffer.Length);
                                        TLPPFilterDetailsXML = String.Empty;
                                    }
                                    else
                                    {
                                        // call the value sent in .. no need update in Configuration
                                        readBuffer = Common.StringToByte("NOUP:");
                                        networkStream.Write(readBuffer, 0, readBuffer.Length);
                                    }
                                }
                                else
                                {
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadConfig, "Requested TLPP configuration for ID=" + requestedStr + " was not possible/available.");
                                }


                                tlppDataSet.Clear();
                                break; // case "UPDT:"



                            // Same "ID,timestamp" payload as UPDT:; the timestamp part must parse
                            // as a DateTime, or the exception ends this request without a reply.
                            case "FLTR:":
                                requestedStr = Common.GetRequestedString(readBuffer, bytes);
                                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadConfig, "Update request for filter settings from TLPP client received " + requestedStr + " from " + remoteEndPoint.Address + ":" + remoteEndPoint.Port + ".");

                                // strip tlpp-id and timestamp
                                positionOfSeperator = requestedStr.IndexOf(",");
                                tLPPID = requestedStr.Substring(0, positionOfSeperator);
                                changeInTLPPConfigStr = requestedStr.Substring(positionOfSeperator + 1);
                                DateTime.Parse(changeInTLPPConfigStr);




                                // The join follows the TLPP's TLPPFilterDetails column to one
                                // TLPPFilterDefinitions row holding four slots, each with an
                                // Active flag and a detail ID, and for slots 1 to 3 an And flag.
                                string queryFilterUpdate = "SELECT TLPPs.TLPPID, TLPPFilterDefinitions.* FROM TLPPs INNER JOIN " +
                                                          "TLPPFilterDefinitions ON TLPPs.TLPPFilterDetails = " +
                                                          "TLPPFilterDefinitions.TLPPFilterID WHERE (TLPPs.TLPPID = @TLPPID)";


                                tlppDataSet = FillDataSetWithParameters(queryFilterUpdate, new System.Data.SqlClient.SqlParameter("@TLPPID", tLPPID));
                                // Same ownership check as UPDT:; a failure is logged and nothing
                                // is sent back.
                                if ((tlppDataSet.Tables[0].Rows.Count == 1) && ((int)tlppDataSet.Tables[0].Rows[0]["TLPPID"] == authenticatedTLPPID))
                                {
                                    // here we have the ids for the filter details
                                    int filterAnzahl = 4;
                                    int validFilterIndex = 0;
                                    validFilters = 0;



                                    // Array index 0 to 3 corresponds to column suffixes 1 to 4, so
                                    // index i reads the columns ending in i + 1.
                                    filterDetailIDs = new int[filterAnzahl];
                                    filterDetailsAnds = new bool[filterAnzahl];


                                    // Example: only slots 1 and 3 active gives filterDetailIDs
                                    // {id1, -1, id3, -1} and validFilters 2.
                                    for (int i = 0; i < filterAnzahl; i++)
                                    {
                                        filterDetailIDStr = Convert.ToString((i + 1));
                                        if ((bool)tlppDataSet.Tables[0].Rows[0]["TLPPFilterDetails" + filterDetailIDStr + "Active"])
                                        {
                                            filterDetailIDs[i] = (int)tlppDataSet.Tables[0].Rows[0]["TLPPFilterDetails" + filterDetailIDStr];

                                            // Slot 4 has no And column to read, so its flag is set
                                            // to true.
                                            if (i != 3)
                                                filterDetailsAnds[i] = (bool)tlppDataSet.Tables[0].Rows[0]["TLPPFilterDetailsAnd" + filterDetailIDStr];
                                            else
                                                //last one is usually connected as or to the others since there are not more filters
                                                filterDetailsAnds[i] = true;

                                            validFilters++;
                                        }
                                        else
                                        {
                                            // -1 marks an inactive slot; getFilterDetails skips
                                            // every ID not greater than zero.
                                            filterDetailIDs[i] = -1;
                                            filterDetailsAnds[i] = true;

                                        }
                                    }
                                    //get the filter details and serialize them in AppProperties.TLPPFilterDetailsObject
                                    if (validFilters > 0)
                                    {
                                        // The details come back through
                                        // AppProperties.TLPPFilterDetailsObject and not as a
                                        // return value, so filling and serializing must happen one
                                        // after the other.
                                        if (getFilterDetails(filterDetailIDs, filterDetailsAnds, validFilters))
                                        {
                                            readBuffer = AppProperties.SerializeObject(AppProperties.TLPPFilterDetailsObject);
                                            networkStream.Write(readBuffer, 0, readBuffer.Length);
                                            readBuffer = null;
                                            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadConfig, "Detailed filter definition table(s) sent to TLPP.");
                                        }
                                        else
                                        {
                                            // A failed lookup gets the same "NOFL:" answer as
                                            // having no active slot, and differs only in the log
                                            // level.
                                            readBuffer = Common.StringToByte("NOFL:");
                                            networkStream.Write(readBuffer, 0, readBuffer.Length);
                                            Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.TMModuleNames.ServerThreadConfig, "Can not get filter setting, sending no detailed filter definition active for this TLPP.");

                                        }
                                    }
                                    else
                                    {
                                        readBuffer = Common.StringToByte("NOFL:");
                                        networkStream.Write(readBuffer, 0, readBuffer.Length);
                                        Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadConfig, "No detailed filter definition active for this TLPP.");

                                    }
                                }
                                else
                                {
                                    // No reply is written in this case.
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadConfig, "Error in getting filter details for this TLPP.");
                                }


                                break; // case "FLTR:"




                            // EROR: the payload is UTF-8 text of an error message object; it is
                            // filled by FromString, stored in the database, and acknowledged with
                            // "EACK:".
                            case "EROR:":
                                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadConfig, "Error buffer send request from TLPP client received " + remoteEndPoint.Address + ":" + remoteEndPoint.Port + ".");

                                string serializedErrorMessage;
                                byte[] serializedErrorMessageByte;
                                DefinitionErrorMessageList.ErrorMessageObject TLPPErrorMessage;

                                serializedErrorMessageByte = Common.GetRequestedBytes(readBuffer, bytes);
                                TLPPErrorMessage = new DefinitionErrorMessageList.ErrorMessageObject("", DateTime.UtcNow, 7, "");
                                serializedErrorMessage = Common.ByteToStringUTF8(serializedErrorMessageByte);
                                TLPPErrorMessage.FromString(serializedErrorMessage);
                                Logging.logTLPPErrorsToDatabase(TLPPErrorMessage);
                                readBuffer = new Byte[connection.ReceiveBufferSize];
                                readBuffer = Common.StringToByte("EACK:");
                                // Exactly five bytes, the length of "EACK:".
                                networkStream.Write(readBuffer, 0, 5);


                                break; // case "EROR:"



                            // STAT: the payload is deserialized and cast to TLPPStaticticsObject;
                            // an object of another type throws on the cast and the request gets no
                            // "SACK:".
                            case "STAT:":
                                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadConfig, "Statistic buffer send request from TLPP client received " + remoteEndPoint.Address + ":" + remoteEndPoint.Port + ".");
                                byte[] statisticObjectBytes;

                                statisticObjectBytes = Common.GetRequestedBytes(readBuffer, bytes);
                                object statisticObject = AppProperties.DeserializeBytes(statisticObjectBytes);
                                TLPPStaticticsObject statistic = (TLPPStaticticsObject)statisticObject;

                                // Database errors in the UPDATE are caught inside
                                // SaveStatisticsInDB, so the acknowledgement below is still sent.
                                SaveStatisticsInDB(statistic);

                                readBuffer = new Byte[connection.ReceiveBufferSize];
                                readBuffer = Common.StringToByte("SACK:");
                                networkStream.Write(readBuffer, 0, 5);

                                break; // case "STAT:"




                            // Also reached for every token other than AUTH: before authentication,
                            // because those tokens are blanked above; setting stop ends the
                            // session.
                            default:
                                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadConfig, "Error in application level configuration protocol, close tcp connection: (Config Session) " + controlToken);
                                stop = true;
                                break;

                        } // switch (controlToken)

                    }
                    else
                    {
                        // A zero-byte Read means the peer closed the connection, so the session
                        // ends without waiting for the idle limit.
                        connection.Close();
                        networkStream.Close();
                        stayInLoop = false;
                    }

                }
                catch
                {
                }



                // Sleep must be enforced since otherwies a busy wait will be performed
                Thread.Sleep(50);

            } // while (((stayInLoop) && (!stop)))



            // networkStream is still null when setup failed before GetStream.
            if (networkStream != null)
                networkStream.Close();
            connection.Close();
            // Cleared only after the socket is closed, so a caller that sees false will not race
            // the close.
            running = false;
        }



        /// <summary>
        /// Saves the statistics of the TLPP send in the object in the DB
        /// </summary>
        private void SaveStatisticsInDB(TLPPStaticticsObject TLPPStatistics)
        {
            // The version is stored as text in the module status entry.
            string TLPPStatusVersion = string.Format(Convert.ToString(TLPPStatistics.TLPPVersion));

            // Statistics with TLPPID 0 are dropped without any database write or log entry.
            if (TLPPStatistics.TLPPID != 0)
            {

                // "D5" pads the ID to five digits: 42 becomes "TLPP00042", and the same name keys
                // the module info that is updated, or created when the update reports no entry.
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadConfig, "Saving statistics in DB for TLPP" + TLPPStatistics.TLPPID.ToString("D5") + ".");

                // Update the Modul Status Information
                if (!Common.UpdateModulTLPPInfo("Up", "TLPP" + TLPPStatistics.TLPPID.ToString("D5"), TLPPStatusVersion))
                {
                    // couldn't find entry ... create a new one
                    Common.CreateModulInfoForTLPP("TLPP" + TLPPStatistics.TLPPID.ToString("D5"));
                }



                string TLPPStatCodeString;

                // Counter values are bound as parameters; the WHERE clause takes the integer ID as
                // text.
                TLPPStatCodeString = "UPDATE TLPPs set "
                    + "TLPPLastStaticticalUpdate = @TLPPLastStaticticalUpdate, "
                    + "TLPPEventsReceivedLastMin = @TLPPEventsReceivedLastMin, "
                    + "TLPPEventsDroppedLastMin = @TLPPEventsDroppedLastMin, "
                    + "TLPPEventsForwardedLastMin = @TLPPEventsForwardedLastMin, "
                    + "TLPPDebugEventsReceivedLastMin = @TLPPDebugEventsReceivedLastMin, "
                    + "TLPPInfoEventsReceivedLastMin = @TLPPInfoEventsReceivedLastMin, "
                    + "TLPPNoticeEventsReceivedLastMin = @TLPPNoticeEventsReceivedLastMin, "
                    + "TLPPWarningEventsReceivedLastMin = @TLPPWarningEventsReceivedLastMin, "
                    + "TLPPErrorEventsReceivedLastMin = @TLPPErrorEventsReceivedLastMin, "
                    + "TLPPCriticalEventsReceivedLastMin = @TLPPCriticalEventsReceivedLastMin, "
                    + "TLPPAlertEventsReceivedLastMin = @TLPPAlertEventsReceivedLastMin, "
                    + "TLPPEmergEventsReceivedLastMin = @TLPPEmergEventsReceivedLastMin "
                    + "WHERE TLPPID = '" + TLPPStatistics.TLPPID.ToString() + "' ";



                try
                {
                    // The using block closes the connection on success and when ExecuteNonQuery
                    // throws.
                    using (System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection())
                    {
                        myConnection.ConnectionString = AppProperties.ConnectionString;
                        myConnection.Open();
                        System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(TLPPStatCodeString, myConnection);



                        // The update time is the server's UTC time when saving, not a time taken
                        // from the client.
                        myCommand.Parameters.Add("@TLPPLastStaticticalUpdate", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow;
                        myCommand.Parameters.Add("@TLPPEventsReceivedLastMin", System.Data.SqlDbType.Int).Value = TLPPStatistics.TLPPEventsReceivedLastMin;
                        myCommand.Parameters.Add("@TLPPEventsDroppedLastMin", System.Data.SqlDbType.Int).Value = TLPPStatistics.TLPPEventsDroppedLastMin;
                        myCommand.Parameters.Add("@TLPPEventsForwardedLastMin", System.Data.SqlDbType.Int).Value = TLPPStatistics.TLPPEventsForwardedLastMin;
                        myCommand.Parameters.Add("@TLPPDebugEventsReceivedLastMin", System.Data.SqlDbType.Int).Value = TLPPStatistics.TLPPDebugEventsReceivedLastMin;
                        myCommand.Parameters.Add("@TLPPInfoEventsReceivedLastMin", System.Data.SqlDbType.Int).Value = TLPPStatistics.TLPPInfoEventsReceivedLastMin;
                        myCommand.Parameters.Add("@TLPPNoticeEventsReceivedLastMin", System.Data.SqlDbType.Int).Value = TLPPStatistics.TLPPNoticeEventsReceivedLastMin;
                        myCommand.Parameters.Add("@TLPPWarningEventsReceivedLastMin", System.Data.SqlDbType.Int).Value = TLPPStatistics.TLPPWarningEventsReceivedLastMin;
                        myCommand.Parameters.Add("@TLPPErrorEventsReceivedLastMin", System.Data.SqlDbType.Int).Value = TLPPStatistics.TLPPErrorEventsReceivedLastMin;
                        myCommand.Parameters.Add("@TLPPCriticalEventsReceivedLastMin", System.Data.SqlDbType.Int).Value = TLPPStatistics.TLPPCriticalEventsReceivedLastMin;
                        myCommand.Parameters.Add("@TLPPAlertEventsReceivedLastMin", System.Data.SqlDbType.Int).Value = TLPPStatistics.TLPPAlertEventsReceivedLastMin;
                        myCommand.Parameters.Add("@TLPPEmergEventsReceivedLastMin", System.Data.SqlDbType.Int).Value = TLPPStatistics.TLPPEmergEventsReceivedLastMin;


                        myCommand.ExecuteNonQuery();
                    }

                }
                catch (Exception e)
                {
                    // A failed update is counted in the shared ErrorCountStoringEventsInDB and
                    // logged, and does not reach the caller.
                    AppProperties.ErrorCountStoringEventsInDB++;
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadConfig, "Error storing TLPP statistics in db. " + e.Message);

                }

            }

        }



        /// <summary>
        /// Gets the filter details, the status flags and and operands
        /// </summary>
        /// <param name="filterDetailIDs">Filter Detail IDs of up to all 4 filters</param>
        /// <param name="filterDetailsAnds">And or Or flags of the filter detail</param>
        /// <param name="_validFilters">Number of valid filer details</param>
        /// <returns>Success</returns>
        private bool getFilterDetails(int[] filterDetailIDs, bool[] filterDetailsAnds, int _validFilters)
        {
            DataSet FilterDataSet;
            int filterObjectIndex = 0;
            // Starts at -1 and is incremented before use, so it always equals the position of fid
            // and selects the matching And flag.
            int slot = -1;   // index of fid in filterDetailIDs and filterDetailsAnds


            // Sized to the active slots and filled in slot order with no gaps: IDs {5, -1, 9, -1}
            // with _validFilters 2 give [0] for ID 5 with slot 0's flag and [1] for ID 9 with slot
            // 2's flag. An ID whose query does not return exactly one row leaves its element null
            // and still counts as success.
            AppProperties.TLPPFilterDetailsObject = new FilterDetailsObject[_validFilters];

            foreach (int fid in filterDetailIDs)
            {
                slot++;
                // IDs of zero or below, including the -1 marker, are skipped.
                if (fid > 0)
                {
                    try
                    {
                        //get the filter detail data from he db
                        string queryFilter = "SELECT FilterDetails.* FROM FilterDetails WHERE (FilterDetailsID = '" + Convert.ToString(fid) + "')";
                        FilterDataSet = Common.FillDataSet(queryFilter);
                        if (FilterDataSet.Tables[0].Rows.Count == 1)
                        {
                            //create only for the volumne that are actual active
                            AppProperties.TLPPFilterDetailsObject[filterObjectIndex] = new FilterDetailsObject();
                            AppProperties.TLPPFilterDetailsObject[filterObjectIndex].FilterDetailsName = (Convert.IsDBNull(FilterDataSet.Tables[0].Rows[0]["FilterDetailsName"])) ? "" : (string)FilterDataSet.Tables[0].Rows[0]["FilterDetailsName"];
                            // Null columns become empty strings or a fixed default date, so the
                            // serialized objects carry no DBNull values.
                            AppProperties.TLPPFilterDetailsObject[filterObjectIndex].FilterLastChange = (Convert.IsDBNull(FilterDataSet.Tables[0].Rows[0]["FilterLastChange"])) ? DateTime.Parse("01/01/2000 00:00:00") : (DateTime)FilterDataSet.Tables[0].Rows[0]["FilterLastChange"];
                            AppProperties.TLPPFilterDetailsObject[filterObjectIndex].FilterProgCode = (Convert.IsDBNull(FilterDataSet.Tables[0].Rows[0]["FilterProgCode"])) ? "" : (string)FilterDataSet.Tables[0].Rows[0]["FilterProgCode"];
                            AppProperties.TLPPFilterDetailsObject[filterObjectIndex].FilterDetailsAnd = filterDetailsAnds[slot];
                            filterObjectIndex++;
                        }

                    }
                    catch (Exception ex)
                    {
                        AppProperties.ErrorCountStoringEventsInDB++;
                        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadConfig, "Error in getting and converting filter details. Sending no update available to TLPP." + ex.Message);
                        // The first failure ends the loop; elements already filled stay in the
                        // shared array, but the caller answers "NOFL:".
                        return false;
                    }
                }
            }
            return true;
        }



        /// <summary>
        /// Checks and writes a warning to the server if time difference of Server and Client is to large.
        /// </summary>
        /// <param name="dt">Time of the Client</param>
        /// <param name="tlppId">Client ID</param>
        private void checkDateTimeDiff(DateTime dt, int tlppId)
        {
            try
            {
                // Time since not in sync alert was genereted last
                double lastNotInSync = (DateTime.UtcNow.Subtract(AppProperties.lastTimeNotInSyncSend)).TotalDays;

                //compare TIME UTC Server -> TLPP
                double timeDiff = dt.Subtract(DateTime.UtcNow).TotalSeconds;
                // dt is compared with the server's UTC clock as parsed, with no time-zone
                // conversion. Example: a client 45 s ahead gives 45 and raises the alert; -20 does
                // not, and exactly ±30 does not either.
                if ((timeDiff > 30) || (timeDiff < -30))
                {
                    // lastTimeNotInSyncSend is one AppProperties value, so at most one alert per
                    // day goes out, whichever TLPP causes it.
                    if (lastNotInSync > 1)
                    {

                        // "#.00" prints two decimals: 45.5 becomes "45.50".
                        string msg = "Time Sync.: Time not synchronized between the Syslog Agent (TLPP" + tlppId.ToString("D5") + ") and Syslog Main Server (TM). The time difference is " + timeDiff.ToString("#.00") + " sec. Please synchronize the time now!";
                        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadConfig, msg);
                        ActionExecute.actionShowTextInQVP6(msg);
                        // Set only when an alert is actually sent, which starts the next one-day
                        // quiet period.
                        AppProperties.lastTimeNotInSyncSend = DateTime.UtcNow;
                    }
                }
            }
            catch
            {
                // ignore!
            }
        }



        /// <summary>
        /// Fills a data set from a parameterized query
        /// </summary>
        /// <param name="query">Query with parameter placeholders</param>
        /// <param name="parameters">Values for the placeholders</param>
        /// <returns>Filled data set</returns>
        private static DataSet FillDataSetWithParameters(string query, params System.Data.SqlClient.SqlParameter[] parameters)
        {
            // The adapter opens the closed connection for Fill and closes it again, and the using
            // blocks dispose the connection and command afterwards.
            DataSet dataSet = new DataSet();

            using (System.Data.SqlClient.SqlConnection sqlConnection = new System.Data.SqlClient.SqlConnection(AppProperties.ConnectionString))
            using (System.Data.SqlClient.SqlCommand sqlCommand = new System.Data.SqlClient.SqlCommand(query, sqlConnection))
            {
                sqlCommand.Parameters.AddRange(parameters);
                using (System.Data.SqlClient.SqlDataAdapter dataAdapter = new System.Data.SqlClient.SqlDataAdapter(sqlCommand))
                {
                    dataAdapter.Fill(dataSet);
                }
            }

            return dataSet;
        }

    }


    /// <summary>
    /// RTV sender thread: sends the events of one RTV session over UDP
    /// </summary>
    class RTVSender
    {
        /// <summary>
        /// Checked on each pass of the send loop; setting it ends the loop and triggers the session
        /// reset.
        /// </summary>
        public bool stopRTVSender = false;


        public string destiIP = "";
        public int destiPort;
        /// <summary>
        /// Session slot index; it must lie between 0 and 15 and selects the entries in
        /// RTVConfigBlock and EventBufferForRTV.
        /// </summary>
        public int SID = -1;

        /// <summary>
        /// RTV loop for RTVThread. 
        /// This method implements a programm loop that checks every 100 msec for active sessions. 
        /// Do not activate the endless loop while debugging!!
        /// </summary>
        public void ProcessRTVThreadLoop()
        {
            Byte[] eventBytes;

            DefinitionEventMessageList.EventMessageObject eventMessage;
            string eventStr;

            UdpClient destSocket = new UdpClient();

            // Only space characters are trimmed before the length check below.
            destiIP = destiIP.Trim(new char[] { ' ' });

            // Example: port 0 or 65536, an empty address, or SID -1 or 16 logs an error and sends
            // nothing.
            if ((destiPort > 0) && (destiPort < 65536) && (destiIP.Length > 0) && (SID >= 0) && (SID <= 15))
            {
                try
                {
                    //Create a remote endpoint                    
                    destSocket.Connect(destiIP, destiPort);


                    // Other code can end the session through the shared block, by setting RTVTimer
                    // negative or SessionStatus false, as well as through stopRTVSender.
                    while (((stopRTVSender == false) && (AppProperties.RTVConfigBlock[SID].RTVTimer >= 0) && (AppProperties.RTVConfigBlock[SID].SessionStatus == true)))
                    {
                        if (AppProperties.EventBufferForRTV[SID].Count > 0)
                        {
                            // One message per pass; the 10 ms pause after each send limits output
                            // to about 100 events per second, and an empty buffer is polled every
                            // 100 ms.
                            eventMessage = AppProperties.EventBufferForRTV[SID].GetMessage();

                            //convert to string and transmit as ASCII
                            eventStr = eventMessage.EventDateTime.ToShortDateString() + "|" +
                                eventMessage.EventDateTime.ToLongTimeString() + "|" +
                                eventMessage.EventFacility.ToString() + "|" +
                                eventMessage.EventLevel.ToString() + "|" +
                                eventMessage.EventHostName + "|" +
                                eventMessage.EventMessage + "\n";

                            // The line has the form date|time|facility|level|host|message plus a
                            // newline, with date and time formatted by the thread's culture, and
                            // is sent as one datagram.
                            eventBytes = ASCIIEncoding.ASCII.GetBytes(eventStr);
                            destSocket.Send(eventBytes, eventStr.Length);
                            System.Threading.Thread.Sleep(10);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.RTVSender, "Error in RTV event loop SID=" + SID + ". " + ex.Message);
                }

                // Runs however the loop ended, including after an exception: the session status
                // fields are set to false and the slot is cleared so a new session for this SID
                // starts clean.
                Common.UpdateSessionStatusInTMTable(false, false, Common.returnTMSessionStatusFieldName(SID), Common.returnTMsessionMCStatFielsName(SID));

                AppProperties.RTVConfigBlock[SID].SessionStatus = false;
                AppProperties.RTVConfigBlock[SID].Multicast = false;
                AppProperties.RTVConfigBlock[SID].RTVIP = "";
                AppProperties.RTVConfigBlock[SID].RTVPort = 0;
                // Reset to 0, not a negative value.
                AppProperties.RTVConfigBlock[SID].RTVTimer = 0;
                AppProperties.EventBufferForRTV[SID].ClearMessages();

                destSocket.Close();

            }
            else
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.RTVSender, "Error in RTV event loop, wrong parameter values!");
            }

        }


    }
}
