/*
 * Receives syslog datagrams on the configured interface and UDP port. Each newline-separated line
 * is handed, with the sender's address, to processIncomingMessage.processIncomingMsg.
 * startThreadServerUPDMesssagesLoop runs on its own thread until another thread sets
 * StopThreadEventReceiverClient, and a short receive timeout keeps the loop re-checking that flag.
 * isRunningThreadEventReceiverClient tells outside code whether the listener is up. Setup failures
 * ask TLPP to drop to the GettingTLPPConfig run level.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace TLPPService
{
    class EventReceiverUDP
    {
        #region "Class Variables"

        /// <summary>
        /// Set true only after the socket is bound and configured, and cleared on every exit path.
        /// </summary>
        public bool isRunningThreadEventReceiverClient = false;
        /// <summary>
        /// Polled by the receive loop and the error pause; setting it true ends the loop within
        /// about 500 ms.
        /// </summary>
        public bool StopThreadEventReceiverClient = false;
        public string EventReceiverClientCommand = "";
        public bool jobExecutingEventReceiverClient = false;

        #endregion

        public void startThreadServerUPDMesssagesLoop()
        {
            try
            {
                // Start UDP listen
                IPEndPoint ipEP = new IPEndPoint(TLPPProperties.InterfaceBindTo, TLPPProperties.TLPPupdReceiverPort);
                // Binding throws here if the port is already taken, which jumps to the outer catch
                // and the run-level request.
                UdpClient udpClient = new UdpClient(ipEP);

                // Establish endpoint for IP and port info about received message
                IPEndPoint senderipEP = new IPEndPoint(IPAddress.Any, 0);

                // Set timeout for evaluating is called thread should stop
                Socket s = udpClient.Client;
                // Receive blocks at most 500 ms and then throws a SocketException that the inner
                // catch ignores, so the stop flag is re-read at least twice a second.
                s.ReceiveTimeout = 500;

                isRunningThreadEventReceiverClient = true;

                // Reset at start; each event stored by processIncomingMessage increments it.
                TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin = 0;

                // log if syslog server is startet
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.EventReceiverUDP, "Udp listener startet on udp port " + Convert.ToString(TLPPProperties.TLPPupdReceiverPort));

                // via thread message loop
                while (!StopThreadEventReceiverClient)
                {
                                // Check for message to listen on loop
                                try
                                {
                                    // Receive overwrites senderipEP with the address of the
                                    // datagram's sender.
                                    byte[] rec = udpClient.Receive(ref senderipEP);

                                    if (rec.Length > 0)
                                    {
                                        // concatenate message should be removed from end and separated in messages at each "\n" as final sign in function processIncomingMessage
                                        string returnData = processIncomingMessage.ByteToStringUTF8(rec, rec.Length).Trim('\n');
                                        // A datagram holding several newline-terminated messages
                                        // yields one call per message. The trailing newline is
                                        // trimmed first so it adds no empty last entry, and any
                                        // carriage return is removed per message.
                                        foreach (string message in returnData.Split('\n'))
                                        {
                                            processIncomingMessage.processIncomingMsg(message.Trim('\n', '\r'), senderipEP.Address.ToString());
                                        }
                                    }
                                }
                                catch (SocketException e)
                                {
                                    // Error with other than timeout detected, send command
                                    if (e.ErrorCode != 10060)
                                    {
                                        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.EventReceiverUDP, "Error in udp listener, retry to establish udp listener in 30 sec.! " + e.ToString());
                                        // After a non-timeout socket error this pauses up to 60 ×
                                        // 500 ms = 30 s, skipping the sleeps once stop is
                                        // requested, then resumes receiving on the same client.
                                        for (int i = 0; i < 60; i++)
                                        {
                                            if (!StopThreadEventReceiverClient)
                                                System.Threading.Thread.Sleep(500);
                                        }
                                    }
                                }
                }

                // Reached only after a stop request; the socket is shut down in both directions
                // before the client is closed.
                s.Shutdown(SocketShutdown.Both);
                udpClient.Close();

            }
            catch (Exception ex)
            {
                // Any exception outside the per-receive catch lands here, including failures while
                // binding or configuring the socket.
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.EventReceiverUDP, "Error in udp listener, closing port/thread now! " + ex.Message);
                TLPP.requestedRunLevelDown(TLPP.RunLevel.GettingTLPPConfig);

            }
            isRunningThreadEventReceiverClient = false;
        }
    }
}
