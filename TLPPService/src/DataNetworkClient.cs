/*
 * Runs the data session to TM over one TCP connection. It waits for a CONN: greeting and sends
 * AUTH: with the authentication XML. After AUOK: it takes events from the shared outgoing buffer
 * one at a time, sends each as EVNT: and waits for EVOK:. Every message starts with a
 * five-character ASCII token ending in a colon, optionally followed by a body. After about a
 * minute with nothing to send it sends HBEA: and expects HBOK:. Failures set the shared
 * lostDataConnectionToTM and eventRescueMode flags in TLPPProperties, which the event rescue loop
 * reads, and call TLPP.requestedRunLevelDown; the public flags let another thread watch and stop
 * the session.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace TLPPService
{
    using FilterLanguage;

    internal class DataNetworkClient
    {
        /// <summary>
        /// Set true on entry to startThreadDataClientLoop and false only on its exit, so another
        /// thread can tell whether the session is still running.
        /// </summary>
        public bool isRunningThreadDataClientLoop = false;
        /// <summary>
        /// True after the last successful AUTH:/AUOK: exchange; reset only by a later failed
        /// authentication, not by a failed send.
        /// </summary>
        public bool isAuthenticatedWithTM = false;
        /// <summary>
        /// Stop request from another thread; the loops check it between steps, so it takes effect
        /// once the current network call or 500 ms sleep returns.
        /// </summary>
        public bool StopThreadDataClientLoop = false;
        /// <summary>
        /// Becomes true on the first successful authentication and stays true until the method
        /// exits, even across later failed re-authentications.
        /// </summary>
        public bool jobExecutingDataClientLoop = false;
        public string DataClientCommand = "";

        /// <summary>
        /// Opened once per startThreadDataClientLoop call; nwDataStream is obtained only in
        /// DetectServer, so every other method relies on DetectServer having run first.
        /// </summary>
        private TcpClient dataClientTCPClient;
        private NetworkStream nwDataStream;

        /// <summary>
        /// Blocks the calling thread for the whole session and returns only after a stop, a missing
        /// greeting or an exception; the flags are reset first so the method can be run again on a
        /// new thread.
        /// </summary>
        public void startThreadDataClientLoop()
        {
            isRunningThreadDataClientLoop = true;
            StopThreadDataClientLoop = false;
            jobExecutingDataClientLoop = false;
            try {

                // The TcpClient constructor connects at once; an unreachable endpoint throws and
                // lands in the catch below, which requests run level 4.
                dataClientTCPClient = new TcpClient(TLPPProperties.TMDestinationIP.ToString(), TLPPProperties.TMEventPort);
                if (DetectServer())
                {
                    // Each pass authenticates on the same connection; when the inner send loop
                    // ends because a send failed, the pass writes ENDC: and, unless stopped,
                    // authenticates again.
                    while (!StopThreadDataClientLoop)
                    {
                        if (AuthenticateWithTM())
                        {
                            if (TLPPProperties.DebugLevelToEventLog != 0)
                            {
                                // When debug logging to the event log is on, each successful
                                // authentication enqueues one System debug event, which then takes
                                // the normal send path.
                                TLPPProperties.OutgoingEventBuffer.AddMessage(DateTime.UtcNow, 16, 7, 1, "localhost", "TLPP", "", "", "System", "Debug event from TLPP!", "", "", "", "", "", "", 0, 0, 0, 0, 0, 1, DateTime.UtcNow.AddDays(10.0), "", "", 0);
                                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.DataNetworkClient, "Test Message added to OutgoingEventBuffer.");                                
                            }

                            // Clearing this flag is one of the conditions EventRescue waits for
                            // before replaying its rescue file.
                            TLPPProperties.lostDataConnectionToTM = false;
                            jobExecutingDataClientLoop = true;

                            isAuthenticatedWithTM = true;
                            bool isEventTransmissionOK = true;
                            int iPingMessageDelay = 0;
                            // Ends only when a send fails or a stop is requested; a failed
                            // heartbeat does not end it, it only raises the shared flags.
                            while (isEventTransmissionOK && !StopThreadDataClientLoop)
                            {
                                if (TLPPProperties.OutgoingEventBuffer.Count > 0)
                                {
                                    // Sends one event per iteration and resets the idle counter,
                                    // so a heartbeat follows only an unbroken idle stretch.
                                    isEventTransmissionOK = SendEventBufferToTM();
                                    iPingMessageDelay = 0;
                                }
                                else
                                {
                                    System.Threading.Thread.Sleep(50); // if no events to send - then wait 50 ms.
                                    // Each idle pass sleeps 50 ms and the counter must exceed
                                    // 1200, so the heartbeat goes out on the 1202nd consecutive
                                    // idle pass, about 1202 × 50 ms ≈ 60 s plus loop overhead.
                                    if (iPingMessageDelay > 1200)
                                    {
                                        SendHeardbeatToTM();
                                        iPingMessageDelay = 0;
                                    }
                                    else
                                        iPingMessageDelay++;

                                }                                
                            }
                        }
                        else
                        {
                            // A failed authentication marks the connection lost and turns on
                            // rescue mode, so EventRescue spools the outgoing buffer to disk while
                            // retries continue.
                            TLPPProperties.lostDataConnectionToTM = true;
                            TLPPProperties.eventRescueMode = true;
                            Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.DataNetworkClient, "Error: Authentication failed (Data Session), trying again in 60 seconds!");
                            isAuthenticatedWithTM = false;
                            // 120 × 500 ms gives the 60-second retry wait; once a stop is set, the
                            // remaining iterations skip the sleep and finish at once.
                            for (int i = 0; i < 120; i++ ){
                                if (!StopThreadDataClientLoop)
                                    System.Threading.Thread.Sleep(500);
                            }
                        }

                        // Written after every pass, whether authentication succeeded or failed,
                        // before the next attempt or shutdown.
                        byte[] buffer = Common.StringToByte("ENDC:");
                        nwDataStream.Write(buffer, 0, 5);
                    }
                }
                else
                {
                    // No CONN: greeting: there is no retry on this path, and the method goes on to
                    // close the connection.
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.DataNetworkClient, "Error: Connetion to TM was not possible (Data Session).");
                    TLPP.requestedRunLevelDown(0);
                    TLPPProperties.eventRescueMode = true;

                }
                dataClientTCPClient.Close();
                nwDataStream.Close();

            }
            catch (Exception e)
            {
                // Any exception from connecting, writing or reading ends the whole session; this
                // path requests run level 4, whereas a missing greeting requests 0.
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.DataNetworkClient, "Error: Connetion to TM was not possible (Data Session). " + e.ToString());
                TLPPProperties.eventRescueMode = true;
                TLPP.requestedRunLevelDown(4);
                TLPPProperties.lostDataConnectionToTM = true;

            }
            // Reached after both the normal path and the catch, so observers see both flags
            // cleared once the method returns.
            jobExecutingDataClientLoop = false;
            isRunningThreadDataClientLoop = false;
        }
        /// <summary>
        /// Reads the greeting into a 1024-byte buffer but decodes only the first five bytes,
        /// trimming trailing NULs, so the test is an exact match on CONN:; any exception is logged
        /// and gives false.
        /// </summary>
        private bool DetectServer()
        {
            byte[] buffer = new byte[1024];

            try
            {
                nwDataStream = dataClientTCPClient.GetStream();
                nwDataStream.Read(buffer, 0, buffer.Length);

                if (Common.ByteToString(buffer, 5) == "CONN:")
                    return (true);
                else
                    return (false);

            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.DataNetworkClient, "Error to connect to TM! Firewall or wrong IP destination address/port? (Data Session) " + e.Message);
                return (false);

            }

        }
        /// <summary>
        /// Sends AUTH: plus the XML from TLPPProperties and decodes the whole reply as UTF-8 with
        /// NULs trimmed; only an exact AUOK: counts, so a reply with extra bytes fails. A failure
        /// waits 500 ms before returning false, on top of the caller's 60-second wait.
        /// </summary>
        private bool AuthenticateWithTM()
        {

            byte[] buffer;

            string authenticationXml = TLPPProperties.GenerateTLPPAuthenticationXml();

            buffer = Common.StringToByte("AUTH:" + authenticationXml);

            nwDataStream.Write(buffer, 0, authenticationXml.Length + 5);
            nwDataStream.Flush();

            buffer = new byte[dataClientTCPClient.ReceiveBufferSize];
            int bytecount = nwDataStream.Read(buffer, 0, buffer.Length);

            string controlToken = Common.ByteToString(buffer, bytecount);

            if (controlToken != "AUOK:")
            {
                // didn't respond with AUOK
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.DataNetworkClient, "Error - no authentication with TM was possible! (Data Session)");
                System.Threading.Thread.Sleep(500);
                return (false);
            }

            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.DataNetworkClient, "TLPP authenticated successfully with TM. (Data Session)");
            return (true);



        }
        /// <summary>
        /// Takes one event off the shared buffer and returns true only when the reply starts with
        /// EVOK:; after a wrong reply or any exception the event is passed back to the buffer with
        /// AddMessage and false ends the caller's send loop.
        /// </summary>
        private bool SendEventBufferToTM()
        {
            DefinitionEventMessageList.EventMessageObject currentEventMessage = TLPPProperties.OutgoingEventBuffer.GetMessage();
            try
            {
                // The loopback address is rewritten to localhost before hashing, so the hash
                // covers the same host name that is sent.
                if (currentEventMessage.EventHostName == "127.0.0.1")
                    currentEventMessage.EventHostName = "localhost";

                // compute event msg hash
                if (TLPPProperties.TLPPTransmitHashOn)
                    currentEventMessage.EventMessageHash = DESEncryption.GetMd5Sum(currentEventMessage.EventHostName + currentEventMessage.EventFacility.ToString() + currentEventMessage.EventLevel.ToString() + currentEventMessage.EventMessage);

                // The steps run in the order hash, serialize, compress, encrypt with the shared
                // secret, so the receiver must decrypt before decompressing.
                string currentMessageString = currentEventMessage.ToString();

                // compress message?
                if (TLPPProperties.TLPPTransmitCompressOn)
                    currentMessageString = StringCompressor.CompressString(currentMessageString);
                // encrypt message
                if (TLPPProperties.TLPPTransmitEncrytionOn)
                    currentMessageString = DESEncryption.EncryptString(currentMessageString, TLPPProperties.TMSharedSecret);

                byte[] buffer;
                // ASCII header and UTF-8 body are joined into one buffer so the event goes out in
                // a single Write.
                byte[] headerByte = System.Text.Encoding.ASCII.GetBytes("EVNT:");
                byte[] messageByte = System.Text.Encoding.UTF8.GetBytes(currentMessageString);
                byte[] finalByte = new byte[headerByte.Length + messageByte.Length];
                System.Buffer.BlockCopy(headerByte, 0, finalByte, 0, headerByte.Length);
                System.Buffer.BlockCopy(messageByte, 0, finalByte, headerByte.Length, messageByte.Length);

                nwDataStream.Write(finalByte, 0, finalByte.Length);
                finalByte = null;

                // The reply is read into only 32 bytes; StartsWith accepts extra bytes after
                // EVOK:.
                buffer = new byte[32];

                int bytecount = nwDataStream.Read(buffer, 0, buffer.Length);
                string controlToken = Common.ByteToString(buffer, bytecount);
                buffer = null;

                if (controlToken.StartsWith("EVOK:"))
                {
                    // statistics
                    TLPPProperties.TLPPStatictics.TLPPEventsForwardedLastMin++;
                    // Levels 0 to 7 follow syslog severities from emergency to debug; any other
                    // level is counted only in the forwarded total.
                    switch (currentEventMessage.EventLevel)
                    {
                        case 0:
                            TLPPProperties.TLPPStatictics.TLPPEmergEventsReceivedLastMin++;
                            break;
                        case 1:
                            TLPPProperties.TLPPStatictics.TLPPAlertEventsReceivedLastMin++;
                            break;
                        case 2:
                            TLPPProperties.TLPPStatictics.TLPPCriticalEventsReceivedLastMin++;
                            break;
                        case 3:
                            TLPPProperties.TLPPStatictics.TLPPErrorEventsReceivedLastMin++;
                            break;
                        case 4:
                            TLPPProperties.TLPPStatictics.TLPPWarningEventsReceivedLastMin++;
                            break;
                        case 5:
                            TLPPProperties.TLPPStatictics.TLPPNoticeEventsReceivedLastMin++;
                            break;
                        case 6:
                            TLPPProperties.TLPPStatictics.TLPPInfoEventsReceivedLastMin++;
                            break;
                        case 7:
                            TLPPProperties.TLPPStatictics.TLPPDebugEventsReceivedLastMin++;
                            break;


                    }

                }
                else
                {
                    // error in sending event
                    TLPPProperties.OutgoingEventBuffer.AddMessage(currentEventMessage);
                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.DataNetworkClient, "Error in sending event to TM, wrong/missing feedback! TM send to TLPP " + controlToken);
                    return (false);
                }



            }
            catch (Exception e)
            {
                // The exception path also passes the event back, so an event taken from the buffer
                // is returned to it rather than dropped when the write or read fails.
                TLPPProperties.OutgoingEventBuffer.AddMessage(currentEventMessage);
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.DataNetworkClient, "Error in sending events to TM: " + e.Message);
                return (false);
            }

            return (true);

        }
        
        /// <summary>
        /// Sends HBEA: and expects exactly HBOK:; any other reply sets the lost-connection and
        /// rescue flags and calls requestedRunLevelDown(0). Exceptions are not caught here and
        /// reach the catch in startThreadDataClientLoop.
        /// </summary>
        private void SendHeardbeatToTM()
        {
            byte[] buffer;

            buffer = Common.StringToByte("HBEA:");

            nwDataStream.Write(buffer, 0, 5); 
            nwDataStream.Flush();

            buffer = new byte[dataClientTCPClient.ReceiveBufferSize];
            int bytecount = nwDataStream.Read(buffer, 0, buffer.Length);

            string controlToken = Common.ByteToString(buffer, bytecount);

            if (controlToken != "HBOK:")
            {
                // didn't respond with HBOK
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.DataNetworkClient, "Error - no heardbeat from TM.");
                TLPPProperties.lostDataConnectionToTM = true;
                TLPPProperties.eventRescueMode = true;
                TLPP.requestedRunLevelDown(0);
            }   

        }
    }
}
