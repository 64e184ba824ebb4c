/*
 * Runs periodic sessions with the TM over TCP. A first session runs at start-up if more than 15
 * seconds remain in the current minute, then a timer runs one session every 60 seconds. Each
 * session opens a new connection, checks the TM's welcome token and Major.Minor version, and
 * authenticates. It then runs its steps in a fixed order: request configuration (UPDT), request
 * filter definitions (FLTR), send buffered errors (EROR), send the statistics snapshot (STAT).
 * Each exchange is one write followed by one read on the shared nwDataStream. Results go into
 * shared TLPPProperties values, filters are rebuilt through FilterThread, and a newer
 * configuration lowers the TLPP run level.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Net.Mail;
using System.Timers;
using Messages;

namespace TLPPService
{
	/// <summary>
	/// Connects periodically to the TM to authenticate, fetch configuration and filter definitions,
	/// and to send errors and statistics.
	/// </summary>
	internal class ConfigNetworkClient
	{
		/// <summary>
		/// Set true when the loop starts and false in stopThreadConfigClientLoop; nothing in this
		/// class reads it.
		/// </summary>
		public bool isRunningThreadConfigClientLoop = false;

		/// <summary>
		/// True while startConfigNetworkClientMain runs; a timer tick that finds it set does
		/// nothing instead of opening a second connection into the same fields.
		/// </summary>
		private bool jobExecutingConfigClientLoop = false;

		private System.Timers.Timer configNetworkTimer;

		/// <summary>
		/// Connection and stream of the current session only; both are replaced every session,
		/// nwDataStream is set by DetectServer, and every later exchange method reads and writes
		/// through it.
		/// </summary>
		private TcpClient configClientTCPClient;
		private NetworkStream nwDataStream;

		/// <summary>
		/// startThreadConfigClientLoop runs a first config session if enough time is left until the next full minute,
		/// then starts a timer which runs a config session with the TM every minute.
		/// </summary>
		public void startThreadConfigClientLoop()
		{
			try
			{
				isRunningThreadConfigClientLoop = true;

				// Seconds until one second past the next full minute. At second 10 this is 60 - 10
				// + 1 = 51, so a first session runs now and the timer starts about 51 s later; at
				// second 50 it is 11, the first session is skipped and the wait is 11 s.
				int timeUntilFirstRun = 60 - DateTime.UtcNow.Second + 1;
				if (timeUntilFirstRun > 15)
				{
					// Runs on this thread, so the sleep below starts only after the session ends
					// and the timer start is pushed back by the session's duration.
					this.startConfigNetworkClientMain();
				}

				System.Threading.Thread.Sleep(timeUntilFirstRun*1000);

				Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.ConfigNetworkClient, "Config Network Client timer started ...");
				// Ticks repeat every 60 s from the moment Start is called, so they stay near the
				// offset reached by the sleep above.
				this.configNetworkTimer = new System.Timers.Timer();
				// Hook up the Elapsed event for the timer. 
				this.configNetworkTimer.Elapsed += new ElapsedEventHandler(this.startConfigNetworkClient);
				// 60000 msec = 1 minute
				this.configNetworkTimer.Interval = 60000;				
				this.configNetworkTimer.Start();
			}
			catch(Exception ex)
			{
				// The first session catches its own exceptions, so what reaches here comes from
				// the sleep or the timer setup.
				Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ConfigNetworkClient, "Error in Config Network Client timer. " + ex.ToString());
				TLPP.requestedRunLevelDown(2);
			}
		}

        /// <summary>
        /// stopThreadConfigClientLoop
        /// </summary>
		public void stopThreadConfigClientLoop()
		{
            // The timer exists only after the first session and the start-up sleep, so this must
            // not run before startThreadConfigClientLoop reaches that point, or configNetworkTimer
            // is null when Stop is called.
            System.Threading.Thread.Sleep(250);
			
            // Stop ends future ticks but does not wait for or cancel a session that is already
            // running.
            this.configNetworkTimer.Stop();
            this.isRunningThreadConfigClientLoop = false;
		}

        /// <summary>
        /// private void startConfigNetworkClient
        /// </summary>
        /// <param name="ob">ob</param>
        /// <param name="e">e</param>
		private void startConfigNetworkClient(Object ob, ElapsedEventArgs e)
		{
            // A tick that arrives during a running session is dropped, not queued; the next
            // session runs on a later tick.
            if (!this.jobExecutingConfigClientLoop)
            {
                this.startConfigNetworkClientMain();
            }
		}

        /// <summary>
        /// private void startConfigNetworkClientMain
        /// </summary>
		private void startConfigNetworkClientMain()
		{
            // Set before connecting so a tick during a slow connect also skips; it is cleared
            // after the catch below, so a session that throws still frees later ticks.
            jobExecutingConfigClientLoop = true;
			
			try
			{
				// The constructor resolves and connects synchronously and throws if the TM cannot
				// be reached; the empty catch below absorbs that without a log line.
				this.configClientTCPClient = new TcpClient(TLPPProperties.TMDestinationIP.ToString(), TLPPProperties.TMConfigPort);
				// Every Read in the exchange methods blocks at most 30 s; on timeout it throws an
				// IOException inside that method.
				this.configClientTCPClient.ReceiveTimeout = 30000;

				// The steps must stay in this order. DetectServer opens nwDataStream and consumes
				// the welcome, AuthenticateWithTM must succeed before any request, and each later
				// step expects the previous one to have read its whole reply.
				if (this.DetectServer())
				{
					if (this.AuthenticateWithTM()) 
					{
						// The configuration, filter, error and statistics steps each catch their
						// own exceptions, so a failure in one still lets the following ones run on
						// the same connection.
						this.GetTLPPConfigurationFromTM();
						this.GetTLPPFilterFromTM();

						this.SendTLPPErrorsToTM();
						this.SendTLPPStatiscticsToTM();
					} 
					else 
					{
						Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ConfigNetworkClient, "Error: Authentication failed (Config Session), closing thread!");
					}
				} 
				else 
				{
					Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ConfigNetworkClient, "Error: Not able to receive TM welcome message (Config Session), closing thread!");
				}
				
				this.configClientTCPClient.Close();
				this.nwDataStream.Close();
			}
			catch
			{
			}

            jobExecutingConfigClientLoop = false;
		}

        /// <summary>
        /// private bool DetectServer
        /// </summary>
        /// <returns>boolean</returns>
		private bool DetectServer()
		{
			try
			{
				//---get the incoming data through a network stream---
				nwDataStream = this.configClientTCPClient.GetStream();
				
				//---read incoming stream---
				byte[] bytes = new byte[1024];
				// One Read of at most 1024 bytes is taken as the whole welcome message; it blocks
				// until the TM sends something or the 30 s receive timeout expires.
				int intBytesRead = nwDataStream.Read(bytes, 0, bytes.Length);

				// The first five bytes form the control token, the length of tokens such as
				// "CONN:"; the remaining data is compared with this assembly's version below.
				string strControlToken = Common.GetControlToken(bytes, intBytesRead, 5);
                string strData = Common.GetRequestedString(bytes, intBytesRead);

				///IMPORTANT: Check if TLPP and TM have the same OR similar TLPP/TM versions. 
				///           They are closely coupled in their requested information/data.
				System.Reflection.Assembly thisExecutable = System.Reflection.Assembly.GetExecutingAssembly();
				System.Reflection.AssemblyName thisName = thisExecutable.GetName();
				Version vThisVersion = thisName.Version;

                if (strData == vThisVersion.Major.ToString() + "." + vThisVersion.Minor.ToString())
				{
					/// Message CONN (Connect)
					if (strControlToken == "CONN:")
					{
						// With a matching version but another token, the method falls through to
						// false without logging here; the caller logs the missing welcome.
						return true;
					}
				}
				else
				{
					Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ConfigNetworkClient, "Error, TM's version does not fit to TLPP's. They can not communicate to each other.");
					// A version mismatch does more than return false: the service is also asked to
					// lower its run level and to stop.
					TLPP.requestedRunLevelDown(2);
					TLPP.initiateStopOfTLPPService();
				}
				
			}
			catch (Exception exSocket)
			{
				// Connection and read errors, including the receive timeout, are logged here, and
				// the session ends through the false result.
				Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ConfigNetworkClient, "Error to connect to TM! Firewall or wrong IP destination address/port? (Config Session) " + exSocket.Message);
			}

			return false;
		}

        /// <summary>
        /// private bool AuthenticateWithTM
        /// </summary>
        /// <returns>boolean</returns>
		private bool AuthenticateWithTM()
		{
			byte[] sendBytes;
			string strData;

            strData = TLPPProperties.GenerateTLPPAuthenticationXml();

			/// sends the token and the username with password
            sendBytes = Common.StringToByte("AUTH:" + strData);
			// Write and Read failures are not caught in this method; they end the whole session in
			// the caller's empty catch.
			this.nwDataStream.Write(sendBytes, 0, sendBytes.Length);
			this.nwDataStream.Flush();

			// wait up to 30 sec. for the TM's answer, it may have closed the connection
			DateTime answerDeadline = DateTime.Now.AddSeconds(30);
			// Polling DataAvailable every 100 ms turns a silent or closed TM into a false result
			// after 30 s, before any Read, instead of an IOException from the receive timeout.
			while (!this.nwDataStream.DataAvailable)
			{
				if (DateTime.Now > answerDeadline)
					return false;
				System.Threading.Thread.Sleep(100);
			}

			sendBytes = new byte[this.configClientTCPClient.ReceiveBufferSize];
			// Whatever has arrived, up to ReceiveBufferSize bytes, is taken as the whole reply.
			int dataLength = this.nwDataStream.Read(sendBytes, 0, sendBytes.Length);

			/// check if authentication worked
			string strReceivedData = Common.ByteToString(sendBytes, dataLength);
			// Only this exact text is a rejection; any other reply counts as successful
			// authentication.
			if (strReceivedData == "WRONG INFORMATION")
			{
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ConfigNetworkClient, "Error - no authentication with TM was possible! (Config Session)");
				System.Threading.Thread.Sleep(500);
				return false;
			}
			
			Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.ConfigNetworkClient, "TLPP authenticated successfully with TM. (Config Session)");
			return true;
		}

        /// <summary>
        /// private void GetTLPPConfigurationFromTM
        /// </summary>
		private void GetTLPPConfigurationFromTM()
		{
            try
            {
			byte[] sendBytes;

			string strLastConfigReceived = TLPPProperties.receivedLastConfig.ToString();
			// Request format is UPDT:<TLPPId>,<receivedLastConfig>, where the time is the one
			// stored on the last successful update below.
			sendBytes = Common.StringToByte("UPDT:" + TLPPProperties.TLPPId.ToString() + "," + strLastConfigReceived);
            // The count is the request's character length. For TLPPId 7 and a 19-character time
            // string it is 5 + 1 + 1 + 19 = 26, so StringToByte must give one byte per character
            // for the whole request to go out.
            this.nwDataStream.Write(sendBytes, 0, (5 + TLPPProperties.TLPPId.ToString().Length + 1 + strLastConfigReceived.Length));
			this.nwDataStream.Flush();

			sendBytes = new byte[this.configClientTCPClient.ReceiveBufferSize];
			// The configuration XML is taken from this single Read of at most ReceiveBufferSize
			// bytes.
			int dataLength = this.nwDataStream.Read(sendBytes, 0, sendBytes.Length);

			/// check if new configuration exists, otherwise "NOUP" is send
            /// Data format xml (based on for database) +CR
            string strReceivedData = Common.ByteToString(sendBytes, dataLength);

            // Any reply other than the exact NOUP: token is treated as configuration XML.
            if (strReceivedData != "NOUP:")
			{
                /// convert strReceivedData to dataset
                if (this.UpdateLocalConfiguration(strReceivedData))
                {
                    // Stamped with the local receipt time in UTC, not a value from the TM, and
                    // sent in the next UPDT request. A failed update leaves it unchanged, so the
                    // same configuration is requested again.
                    TLPPProperties.receivedLastConfig = DateTime.UtcNow;

                    /// inform TLPP.cs that TLPP must do a graceful  restart
                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.ConfigNetworkClient, "Received newer configuration for this TLPP.");
                    // Relies on RunLevel ordering: only a TLPP already past GettingTLPPConfig is
                    // stepped down to it, and one at or below that level is left as it is.
                    if (TLPP.currentRunLevel > TLPP.RunLevel.GettingTLPPConfig)
                    {
                        TLPP.requestedRunLevelDown(TLPP.RunLevel.GettingTLPPConfig);
                    }
                }
                else
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Info, Logging.TLPPModuleNames.ConfigNetworkClient, "Problem during receiving newer configuration for this TLPP. No config changed, try again later.");
                }
			}
            else
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.ConfigNetworkClient, "No newer configuration available for this TLPP.");
            }
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ConfigNetworkClient, "Error in getting TLPP configuration from TM: "+ e.Message);
            }
		}

        /// <summary>
        /// private void GetTLPPFilterFromTM
        /// </summary>
        private void GetTLPPFilterFromTM()
        {
            try
            {
                byte[] sendBytes;
                
                // Same layout as UPDT: FLTR:<TLPPId>,<receivedLastFilterDef>, written with the
                // request's character count; receivedLastFilterDef is not changed anywhere in this
                // class.
                String request = "FLTR:" + TLPPProperties.TLPPId.ToString() + "," + TLPPProperties.receivedLastFilterDef.ToString();
                sendBytes = Common.StringToByte(request);
                this.nwDataStream.Write(sendBytes, 0, (request.Length));
                this.nwDataStream.Flush();

                sendBytes = new byte[this.configClientTCPClient.ReceiveBufferSize];
                // The reply is either the NOFL: token or a serialized FilterDetailsObject array,
                // and it has to arrive within this one Read.
                int dataLength = this.nwDataStream.Read(sendBytes, 0, sendBytes.Length);

                /// check if a filter definition exists, otherwise "NOFL" is send
                string strReceivedData = Common.ByteToString(sendBytes, dataLength);
                // Any other reply is deserialized from the receive buffer and cast to the array; a
                // failed deserialization or cast lands in the catch.
                if (strReceivedData != "NOFL:")
                {
                    /// Receive file (bytes) and deserialize to Object
                    TLPPProperties.TLPPFilterDetailsObject = (Messages.FilterDetailsObject[])TLPPProperties.DeserializeBytes(sendBytes);
                    /// now real setup of objects
                    FilterThread.setupFilterObjects();
                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.ConfigNetworkClient, "Detailed filter definition table(s) (" + Convert.ToString(TLPPProperties.TLPPFilterDetailsObject.Length) + " sets) received from TM.");
                }
                else
                {
                    // With no filter assigned, a one-entry set named pass replaces whatever
                    // filters were active, and setupFilterObjects rebuilds the filter objects from
                    // TLPPFilterDetailsObject.
                    TLPPProperties.TLPPFilterDetailsObject = new Messages.FilterDetailsObject[1];
                    TLPPProperties.TLPPFilterDetailsObject[0].FilterDetailsName = "pass";
                    TLPPProperties.TLPPFilterDetailsObject[0].FilterDetailsAnd = false;
                    TLPPProperties.TLPPFilterDetailsObject[0].FilterLastChange = DateTime.UtcNow;
                    TLPPProperties.TLPPFilterDetailsObject[0].FilterProgCode = "exit(true)\r\n";

                    FilterThread.setupFilterObjects();
                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.ConfigNetworkClient, "No filter definition table defined for this TLPP. Set all to \"pass\".");
                }
            }
            catch (Exception e)
            {
                /// Set up "fail open" pass filter
                TLPPProperties.TLPPFilterDetailsObject = new Messages.FilterDetailsObject[1];
                // Same one-entry pass set as the NOFL: case; any failure, network or
                // deserialization, replaces the previous filters instead of keeping them.
                TLPPProperties.TLPPFilterDetailsObject[0].FilterDetailsName = "pass";
                TLPPProperties.TLPPFilterDetailsObject[0].FilterDetailsAnd = false;
                TLPPProperties.TLPPFilterDetailsObject[0].FilterLastChange = DateTime.UtcNow;
                TLPPProperties.TLPPFilterDetailsObject[0].FilterProgCode = "exit(true)\r\n";

                FilterThread.setupFilterObjects();
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ConfigNetworkClient, "Error in getting TLPP detailed filter definition table(s) from TM, setting all filters to PASS! " + e.Message);
            }
        }

        /// <summary>
        /// private void SendTLPPErrorsToTM
        /// </summary>
        private void SendTLPPErrorsToTM()
        {
            /// Send data only, if needed
            if (TLPPProperties.ErrorMessagesBuffer.Count != 0)
            {
                try
                {
                    byte[] sendBytes;
                    int dataLength;

                    string dataToSend;

                    int tempReceivedDataLength;
                    string tempReceivedData;

                    // Each buffered error is sent as EROR:<text> and must be answered with EACK:
                    // before the next one is sent; the first missing acknowledgement stops the
                    // loop.
                    foreach (DefinitionErrorMessageList.ErrorMessageObject em in TLPPProperties.ErrorMessagesBuffer)
                    {
                        dataToSend = "EROR:" + em.ToString();
                        dataLength = dataToSend.Length;
                        sendBytes = new byte[dataLength];
                        Common.StringToByte(dataToSend).CopyTo(sendBytes, 0);
                        this.nwDataStream.Write(sendBytes, 0, sendBytes.Length);
                        sendBytes = null;

                        sendBytes = new byte[5];
                        // Reads at most five bytes, the length of EACK:; a shorter read fails the
                        // StartsWith check and also ends the loop.
                        tempReceivedDataLength = this.nwDataStream.Read(sendBytes, 0, sendBytes.Length);
                        tempReceivedData = Common.ByteToString(sendBytes, tempReceivedDataLength);

                        if (tempReceivedData.StartsWith("EACK:") == false)
                        {
                            break;
                        }

                        sendBytes = null;
                    }

                    // Runs after a normal finish and after the break alike, so errors that were
                    // not acknowledged are cleared too; only an exception skips this and keeps the
                    // buffer for the next session.
                    TLPPProperties.ErrorMessagesBuffer.ClearErrors();
                }
                catch (Exception e)
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ConfigNetworkClient, "Error in sending TLPP errors to TM: " + e.Message);
                }
            }
        }

        /// <summary>
        /// private void SendTLPPStatiscticsToTM
        /// </summary>
        private void SendTLPPStatiscticsToTM()
        {
            try
            {
                // Sends the snapshot StatisticTimer copied at its last tick, not the live
                // counters.
                byte[] bytesOfStatiscticsObjekt = TLPPProperties.SerializeObject(TLPPProperties.TLPPStaticticsToSend);
                byte[] bytesSendToTM = new byte[bytesOfStatiscticsObjekt.Length + 5];
                Common.StringToByte("STAT:").CopyTo(bytesSendToTM, 0);
                // The serialized object starts at offset 5, right after the five-byte STAT:
                // prefix.
                bytesOfStatiscticsObjekt.CopyTo(bytesSendToTM, 5);

                this.nwDataStream.Write(bytesSendToTM, 0, bytesSendToTM.Length);
                bytesSendToTM = null;

                // The serialized-object buffer is reused for the reply, so the reply read is
                // limited to that buffer's length.
                int dataLength = this.nwDataStream.Read(bytesOfStatiscticsObjekt, 0, bytesOfStatiscticsObjekt.Length);
                string tempReceivedData = Common.ByteToString(bytesOfStatiscticsObjekt, dataLength);

                if (tempReceivedData.StartsWith("SACK:"))
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.ConfigNetworkClient, "TLPP statistic data sent to TM was OK.");
                    bytesOfStatiscticsObjekt = null;
                }
                else
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.ConfigNetworkClient, "Error in sending TLPP statistics to TM, missing correct feedback! " + tempReceivedData);
                }
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ConfigNetworkClient, "Error in sending TLPP statistics to TM: " + e.Message);
            }
        }

        /// <summary>
        /// private void UpdateLocalConfiguration
        /// </summary>
        /// <param name="strData">strData</param>
        /// <returns>boolean</returns>
        private bool UpdateLocalConfiguration(string strData)
        {
            try
            {
                /// Update values
                bool exceptionFound = false;
                /// get configuration parameters
                Hashtable htTLPPInformation = new Hashtable();
                try
                {
                    // A parse failure is caught here and only sets exceptionFound, so the method
                    // returns false without logging.
                    htTLPPInformation = TLPPProperties.ReadTLPPInformationXml(strData);
                }
                catch 
                { 
                    exceptionFound = true;
                }
                if (exceptionFound == false)
                {
                    // Values are assigned one by one as they are converted, so a failure partway
                    // leaves the earlier TLPPProperties values updated and the rest unchanged,
                    // while the method returns false. DateTime.Parse uses the current culture.
                    TLPPProperties.TLPPChangeInTLPPConfig = DateTime.Parse(htTLPPInformation["TLPPChangeInTLPPConfig"].ToString());
                    // A missing key yields null, which Convert.ToString turns into an empty
                    // string, so a missing string setting becomes empty rather than failing.
                    TLPPProperties.TLPPName = Convert.ToString(htTLPPInformation["TLPPName"]);
                   
                    TLPPProperties.TLPPGroup = Convert.ToInt32(htTLPPInformation["TLPPGroup"]);
                    TLPPProperties.TLPPFilterDetails = Convert.ToInt32(htTLPPInformation["TLPPFilterDetails"]);
                    
                    TLPPProperties.TLPPSessionPassword = Convert.ToString(htTLPPInformation["TLPPSessionPassword"]);
                    
                    // bool.Parse accepts only true or false text, in any case; a missing key makes
                    // .ToString() throw, and the outer catch logs and returns false.
                    TLPPProperties.TLPPSyslogFormatRfc5424only = bool.Parse(htTLPPInformation["TLPPSyslogFormatRfc5424only"].ToString());
                    TLPPProperties.TLPPSyslogFormatRfc3164only = bool.Parse(htTLPPInformation["TLPPSyslogFormatRfc3164only"].ToString());
                    TLPPProperties.TLPPSyslogFormatAuto = bool.Parse(htTLPPInformation["TLPPSyslogFormatAuto"].ToString());

                    TLPPProperties.TLPPTransmitHashOn = bool.Parse(htTLPPInformation["TLPPTransmitHashOn"].ToString());
                    TLPPProperties.TLPPTransmitEncrytionOn = bool.Parse(htTLPPInformation["TLPPTransmitEncrytionOn"].ToString());
                    TLPPProperties.TLPPTransmitCompressOn = bool.Parse(htTLPPInformation["TLPPTransmitCompressOn"].ToString());

                    TLPPProperties.TLPPudpActive = bool.Parse(htTLPPInformation["TLPPudpActive"].ToString());
                    TLPPProperties.TLPPudpReceiverIP = Convert.ToString(htTLPPInformation["TLPPudpReceiverIP"]);
                    TLPPProperties.TLPPupdReceiverPort = Convert.ToInt32(htTLPPInformation["TLPPupdReceiverPort"]);
                   
                    TLPPProperties.TLPPtcpActive = bool.Parse(htTLPPInformation["TLPPtcpActive"].ToString());
                    TLPPProperties.TLPPtcpReceiverIP = Convert.ToString(htTLPPInformation["TLPPtcpReceiverIP"]);
                    TLPPProperties.TLPPtcpReceiverPort = Convert.ToInt32(htTLPPInformation["TLPPtcpReceiverPort"]);
                    
                    TLPPProperties.TLPPtcpTLSOn = bool.Parse(htTLPPInformation["TLPPtcpTLSOn"].ToString());
                    TLPPProperties.TLPPtcpTLSCertLocalMachineStore = bool.Parse(htTLPPInformation["TLPPtcpTLSCertLocalMachineStore"].ToString());
                    TLPPProperties.TLPPtcpTLSCertSelfSigned = bool.Parse(htTLPPInformation["TLPPtcpTLSCertSelfSigned"].ToString());

                    TLPPProperties.TLPPtcpTLSClientCertRequired = bool.Parse(htTLPPInformation["TLPPtcpTLSClientCertRequired"].ToString());
                    TLPPProperties.TLPPtcpTLSClientCertCheckRevocation = bool.Parse(htTLPPInformation["TLPPtcpTLSClientCertCheckRevocation"].ToString());

                    // Convert.ToInt32 of a missing key gives 0, and a threshold of 0 switches that
                    // check off in StatisticTimer's minute evaluation.
                    TLPPProperties.TLPPEventMinAlarm = Convert.ToInt32(htTLPPInformation["TLPPEventMinAlarm"]);
                    TLPPProperties.TLPPEventMaxAlarm = Convert.ToInt32(htTLPPInformation["TLPPEventMaxAlarm"]);
                    TLPPProperties.TLPPEventDOSAttack = Convert.ToInt32(htTLPPInformation["TLPPEventDOSAttack"]);
                    TLPPProperties.TLPPAutomaticDeletionOffset = Convert.ToInt32(htTLPPInformation["TLPPAutomaticDeletionOffset"]);
                   
                    TLPPProperties.TMEventPort = Convert.ToInt32(htTLPPInformation["TMEventPort"]);
                    TLPPProperties.TMSharedSecret = Convert.ToString(htTLPPInformation["TMSharedSecret"]);
 
                    /// Config received, graceful restart of TLPP is needed in any case
                    return true;
                }
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.ConfigNetworkClient, "Error in parsing/writing TLPP configuration from TM (UpdateLocalConfiguration): " + e.Message);
            }
            return false;
        }
	}
}
