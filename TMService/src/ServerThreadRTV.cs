/*
 * Runs a TCP configuration service through which RTV clients authenticate and are assigned a UDP
 * stream per session. The start method records the service address, opens the listener, hands
 * accepts to a background thread and then polls a stop flag. Each accepted connection gets its own
 * session object with its own worker thread. A session speaks a five-character command protocol
 * (CONN:, AUTH:, HBEA:, ENDC:) and reads session settings from the TMConfig table. For a new
 * session it writes shared state into AppProperties.RTVConfigBlock and starts an RTVSender thread,
 * while shutdown aborts the accept thread, waits for each session and then stops the listener.
 */
using System;
using System.Data;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Collections;
using System.Text;

namespace TMService
{
    /// <summary>
    /// Owns the listening socket and the list of session objects; startThreadRTVListenerLoop blocks
    /// until StopThreadRTVLoop is set, so it needs its own thread.
    /// </summary>
    class ServerThreadRTV //object for the thread
    {
        private TcpListener ServerRTVConfig;
        /// <summary>
        /// Filled by the accept thread with every session and walked at shutdown to signal each
        /// one.
        /// </summary>
        private ArrayList threadsRTVConfig = new ArrayList();
        /// <summary>
        /// True while startThreadRTVListenerLoop executes, including the idle wait when RTV is
        /// disabled; it is cleared at the very end, even after an error.
        /// </summary>
        public bool isRunningThreadRTV;
        /// <summary>
        /// Set from another thread to end the polling loop and begin shutdown; it is checked every
        /// 500 ms.
        /// </summary>
        public bool StopThreadRTVLoop;

        public void startThreadRTVListenerLoop()
        {
            try
            {
                isRunningThreadRTV = true;
                // When RTV is disabled no listener opens, but the method still blocks until stop,
                // so the caller sees the same running/stop lifecycle.
                if (AppProperties.EnableRTV)
                {
                    if (AppProperties.TMRTVBindToIP == "127.0.0.1" || AppProperties.TMRTVBindToIP == "localhost")
                    {
                        Common.UpdateTMConfigTMRTVRealIP("127.0.0.1");
                    }
                    else if (AppProperties.TMRTVBindToIP == "0.0.0.0")
                    {
                        IPAddress[] hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
                        foreach (IPAddress hostAddress in hostAddresses)
                        {
                            if (hostAddress.AddressFamily != AddressFamily.InterNetworkV6)
                            {
                                Common.UpdateTMConfigTMRTVRealIP(hostAddress.ToString());
                                break;
                            }
                        }
                    }
                    else
                    {
                        Common.UpdateTMConfigTMRTVRealIP(AppProperties.TMRTVBindToIP);
                    }

                    ServerRTVConfig = new TcpListener(IPAddress.Parse(AppProperties.TMRTVBindToIP == "localhost" ? "127.0.0.1" : AppProperties.TMRTVBindToIP), AppProperties.TMRTVConfigPort);
                    ServerRTVConfig.Start();
                    Thread thread_listen = new Thread(new ThreadStart(RunServerRTVConfigListener));
                    thread_listen.Name = "ServerThreadRTVListner";
                    thread_listen.Start();
                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadRTV, "Server loop for RTV client configuration requests started...");

                    // This thread only waits; accepts run on thread_listen and each session runs
                    // on its own thread.
                    while (!StopThreadRTVLoop)
                    {
                        Thread.Sleep(500);
                    }

                    //stop all threads
                    try
                    {
                        // The accept thread is blocked in AcceptTcpClient and is ended only by
                        // this Abort; any exception is ignored so shutdown continues.
                        thread_listen.Abort();
                    }
                    catch
                    {
                    }
                    {
                        // Sessions are stopped one at a time: each is flagged and then waited on
                        // in 500 ms steps until its worker clears its running flag.
                        foreach (ServerThreadRTVOneTCPSession oneconfthread in threadsRTVConfig)
                        {
                            oneconfthread.stopServerThreadRTVOneTCPSession = true;
                            while (oneconfthread.runningServerThreadRTVOneTCPSession) Thread.Sleep(500);
                        }
                        // The listener is stopped last, after every listed session has finished.
                        ServerRTVConfig.Stop();
                    }
                }
                else
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadRTV, "Your MegaLog licence does not allow to start RTV.");
                    while (!StopThreadRTVLoop)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadRTV, "Error in server loop for RTV client configuration requests: " + e.Message);
                // Any failure above, such as a bind error or an unparsable bind address, is logged
                // and then asks the service to drop to run level 8.
                TM.requestedRunLevelDown(8);
            }
            isRunningThreadRTV = false;
        }

        /// <summary>
        /// Runs forever on thread_listen. Each accepted TcpClient is wrapped in a session whose
        /// constructor starts its worker at once, and the object is kept in the list so shutdown
        /// can reach it.
        /// </summary>
        void RunServerRTVConfigListener()
        {
            while (true)
            {
                TcpClient connection = ServerRTVConfig.AcceptTcpClient();
                threadsRTVConfig.Add(new ServerThreadRTVOneTCPSession(connection));
            }
        }
    }


    /// <summary>
    /// One configuration connection from an RTV client, plus the UDP sender it may start; the two
    /// public flags are the shutdown handshake with the owning server.
    /// </summary>
    class ServerThreadRTVOneTCPSession //object for the thread
    {
        private TcpClient connection;
        /// <summary>
        /// Set by the server on shutdown, and by the worker itself after a rejected AUTH:, a busy
        /// unicast session or an unknown command.
        /// </summary>
        public bool stopServerThreadRTVOneTCPSession;
        /// <summary>
        /// Set true when the worker starts and false only after the socket is closed, so the
        /// server's wait ends once cleanup is done.
        /// </summary>
        public bool runningServerThreadRTVOneTCPSession;
        private Thread threadProcessRTVThreadLoop;

        /// <summary>
        /// One sender per connection; StartUDPSenderThread configures and starts it, and
        /// stopUDPSenderThread stops it.
        /// </summary>
        private RTVSender RTVSenderObj = new RTVSender();

        public ServerThreadRTVOneTCPSession(TcpClient connection)
        {
            this.connection = connection;
            new Thread(new ThreadStart(ServerRTVWorkerTheadData)).Start();
        }

        private void ServerRTVWorkerTheadData()
        {
            bool FoundSessionID = false;
            // Reset after each successful Read. A Read that times out throws into the empty catch
            // without resetting it, so a silent client is dropped after about 90 seconds.
            DateTime timeout = System.DateTime.Now;

            string ClientPasswordStr = "";
            bool MultiCastStream = false;
            // These settings live outside the loop, so later HBEA: and ENDC: use the SessionID
            // from the last AUTH:; -1 means no id has been parsed yet.
            short SessionID = -1;

            runningServerThreadRTVOneTCPSession = true;
            IPEndPoint remoteEndPoint = null;
            NetworkStream stream = null;
            bool keepRunning = true;
            byte[] sendBytes;

            //send "CONN:" to request for "AUTH:"
            try
            {
                remoteEndPoint = (IPEndPoint)connection.Client.RemoteEndPoint;
                // The 500 ms timeouts keep each Read short, so the stop flag and the 90 s limit
                // are checked often.
                connection.ReceiveTimeout = 500;
                connection.SendTimeout = 500;
                stream = connection.GetStream();
                sendBytes = Encoding.ASCII.GetBytes("CONN:");
                stream.Write(sendBytes, 0, 5);
            }
            catch
            {
                // the RTV client is gone before "CONN:": no session, close below
                keepRunning = false;
            }

            while (keepRunning && !stopServerThreadRTVOneTCPSession && System.DateTime.Now.Subtract(timeout).TotalSeconds < 90)
            {
                //check for request
                try
                {
                    Byte[] bytesReceived = new Byte[connection.ReceiveBufferSize];
                    int bytesReceivedSize = stream.Read(bytesReceived, 0, bytesReceived.Length);
                    timeout = System.DateTime.Now;

                    if (bytesReceivedSize > 0)
                    {
                        // The first five bytes of whatever one Read returned select the command.
                        string cmd = Common.GetControlToken(bytesReceived, bytesReceivedSize, 5);
                        switch (cmd)
                        {
                            case "AUTH:":
                                //get session configuration from database like password, MultiCast status, ... 
                                bool TMSessionStatus;
                                bool TMMCStatus;
                                string TMSessionStatusStr;
                                string TMMCStatusStr;
                                int TMRTVPort;
                                string TMRTVIPs;
                                string query;
                                string ConfigPasswordStr;
                                DataSet dsTMConfig;
                                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadRTV, "Authentication request from RTV client received " + remoteEndPoint.Address + ":" + remoteEndPoint.Port);
                                // Only the row with TMConfigID 1 is read. It holds the base port,
                                // base multicast address, password, and an active/multicast flag
                                // pair for each session id 0 to F.
                                query = "SELECT TMRTVAppletPort,TMRTVAppletMCIPs,TMRTVConfigSessionPW,TMSession0,TMMulicastSession0,TMSession1,TMMulicastSession1,TMSession2,TMMulicastSession2,TMSession3,TMMulicastSession3,TMSession4,TMMulicastSession4,TMSession5,TMMulicastSession5,TMSession6,TMMulicastSession6,TMSession7,TMMulicastSession7,TMSession8,TMMulicastSession8,TMSession9,TMMulicastSession9,TMSessionA,TMMulicastSessionA,TMSessionB,TMMulicastSessionB,TMSessionC,TMMulicastSessionC,TMSessionD,TMMulicastSessionD,TMSessionE,TMMulicastSessionE,TMSessionF,TMMulicastSessionF FROM TMConfig WHERE TMConfigID = '1' ";
                                dsTMConfig = Common.FillDataSet(query);
                                // If that row is missing or not unique, no reply is sent and the
                                // connection stays open until the idle timeout.
                                if (dsTMConfig.Tables[0].Rows.Count == 1)
                                {
                                    ConfigPasswordStr = (string)dsTMConfig.Tables[0].Rows[0]["TMRTVConfigSessionPW"];
                                    ConfigPasswordStr = ConfigPasswordStr.Trim(' ');

                                    {
                                        // The expected payload is "password,mode,sessionId"; for
                                        // example "pw, on, 3" gives password "pw", multicast on
                                        // and SessionID 3.
                                        string RequestedStr = Common.GetRequestedString(bytesReceived, bytesReceivedSize);
                                        int CommaPos = RequestedStr.IndexOf(",");
                                        // Without any comma IndexOf returns -1 and Substring
                                        // throws; the outer catch swallows this, so the AUTH: gets
                                        // no reply.
                                        ClientPasswordStr = RequestedStr.Substring(0, CommaPos).Trim(' ');
                                        int CommaPos2 = RequestedStr.IndexOf(",", CommaPos + 1);
                                        try
                                        {
                                            // With only one comma CommaPos2 is -1, the length goes
                                            // negative and the ignored throw leaves
                                            // MultiCastStream unchanged; any mode other than "on"
                                            // also leaves it unchanged.
                                            string RequestedMultiStreamStr = RequestedStr.Substring(CommaPos + 1, CommaPos2 - CommaPos - 1);
                                            if (RequestedMultiStreamStr.Trim(' ') == "on")
                                            {
                                                MultiCastStream = true;
                                            }
                                        }
                                        catch { }

                                        try
                                        {
                                            string SessionIDStr = RequestedStr.Substring(CommaPos2 + 1);
                                            // If parsing fails, SessionID keeps its previous
                                            // value, which is -1 before any successful AUTH: and
                                            // so fails the range check. With one comma,
                                            // Substring(0) returns the whole payload.
                                            SessionID = Convert.ToInt16(SessionIDStr.Trim(' '));
                                        }
                                        catch { }
                                    }

                                    // The stored and received passwords are compared exactly after
                                    // trimming spaces. Ids outside 0 to 15 are rejected because
                                    // there is one config entry per id.
                                    if (ConfigPasswordStr == ClientPasswordStr && SessionID >= 0 && SessionID <= 15)
                                    {
                                        FoundSessionID = true;
                                        Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadRTV, "New RTC client authenticated from " + remoteEndPoint.Address + ":" + remoteEndPoint.Port);

                                        TMSessionStatusStr = Common.returnTMSessionStatusFieldName(SessionID);
                                        TMMCStatusStr = Common.returnTMsessionMCStatFielsName(SessionID);
                                        // Whether the session is already busy is read from the
                                        // database flags, not from RTVConfigBlock.
                                        TMSessionStatus = (bool)dsTMConfig.Tables[0].Rows[0][TMSessionStatusStr];
                                        TMMCStatus = (bool)dsTMConfig.Tables[0].Rows[0][TMMCStatusStr];

                                        // Each session id gets its own port offset from the base;
                                        // for example base 6000 and SessionID 3 give port 6003.
                                        // The multicast address is offset by the same amount as a
                                        // number.
                                        TMRTVPort = (int)dsTMConfig.Tables[0].Rows[0]["TMRTVAppletPort"] + SessionID;
                                        TMRTVIPs = Common.IPToString(Common.IPStringToLong((string)dsTMConfig.Tables[0].Rows[0]["TMRTVAppletMCIPs"]) + SessionID);

                                        // Exactly one of the four blocks below runs, chosen by the
                                        // requested mode and whether the session is already
                                        // active.
                                        if (MultiCastStream == false && TMSessionStatus == false)
                                        {
                                            // For unicast the client is told the port and its own
                                            // address as the server sees it, and the sender
                                            // streams to that address.
                                            sendBytes = Encoding.ASCII.GetBytes("AUOK:" + TMRTVPort.ToString() + "," + remoteEndPoint.Address.ToString());
                                            stream.Write(sendBytes, 0, sendBytes.Length);
                                            UpdateSessionTable(SessionID, true, false, TMRTVPort, TMRTVIPs, TMSessionStatusStr, TMMCStatusStr);
                                            StartUDPSenderThread(remoteEndPoint.Address.ToString(), TMRTVPort, false, SessionID);
                                        }

                                        if (MultiCastStream == false && TMSessionStatus == true) //close connection, only one unicast
                                        {
                                            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadRTV, "TRV unicast session is in use, close config connection with ENOK:.");
                                            sendBytes = Encoding.ASCII.GetBytes("ENOK:Unicast session is in use!");
                                            stream.Write(sendBytes, 0, sendBytes.Length);
                                            // Setting the flag ends this connection at the next
                                            // loop check.
                                            stopServerThreadRTVOneTCPSession = true;
                                        }

                                        if (MultiCastStream == true && TMSessionStatus == false)
                                        {
                                            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadRTV, "RTV Auth reply, case new multicast session: AUOK:" + TMRTVPort.ToString() + "," + TMRTVIPs);
                                            sendBytes = Encoding.ASCII.GetBytes("AUOK:" + TMRTVPort.ToString() + "," + TMRTVIPs);
                                            stream.Write(sendBytes, 0, sendBytes.Length);
                                            // MCStatus true is stored, so a later ENDC: leaves the
                                            // stream running for other clients.
                                            UpdateSessionTable(SessionID, true, true, TMRTVPort, TMRTVIPs, TMSessionStatusStr, TMMCStatusStr);
                                            StartUDPSenderThread(TMRTVIPs, TMRTVPort, true, SessionID);
                                        }

                                        // Joining sends the same AUOK: reply but starts no sender
                                        // and does not call UpdateSessionTable.
                                        if (MultiCastStream == true && TMSessionStatus == true)
                                        {
                                            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadRTV, "RTV Auth reply, case join running multicast session: AUOK:" + TMRTVPort.ToString() + "," + TMRTVIPs);
                                            sendBytes = Encoding.ASCII.GetBytes("AUOK:" + TMRTVPort.ToString() + "," + TMRTVIPs);
                                            stream.Write(sendBytes, 0, sendBytes.Length);
                                            //at this point TMMCStatus need to stay true (must be allready true!), two MC client may not have selected same SessionID on client AUTH and want to force it on one session id to join

                                            AppProperties.RTVConfigBlock[SessionID].RTVTimer++; //reset timeout of session because of new client 
                                        }
                                    }
                                    else
                                    {
                                        Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadRTV, "Error, wrong password or session id, close RTV tcp connection!");
                                        stopServerThreadRTVOneTCPSession = true;
                                    }
                                }
                                break;

                            case "HBEA:":
                                // Heartbeats that arrive before a successful AUTH: get no reply.
                                if (FoundSessionID)
                                {
                                    Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadRTV, "RTV sent Heardbeat, answer with HBOK:.");
                                    sendBytes = Encoding.ASCII.GetBytes("HBOK:");
                                    stream.Write(sendBytes, 0, sendBytes.Length);
                                    AppProperties.RTVConfigBlock[SessionID].RTVTimer++; //configuration portion managed the reset of timeout
                                }
                                break;

                            case "ENDC:":
                                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadRTV, "RTV sent end of connection, answer with ENOK:.");
                                sendBytes = Encoding.ASCII.GetBytes("ENOK:");
                                stream.Write(sendBytes, 0, sendBytes.Length);
                                // Before any AUTH: SessionID is -1, so this index throws after
                                // ENOK: was already sent, and the outer catch hides it. ENDC: does
                                // not end the loop; the connection closes when the client closes
                                // it or after the idle timeout.
                                if (AppProperties.RTVConfigBlock[SessionID].Multicast == false) //only for unicast close threads, on multicast keep sender and rtv packages running
                                {
                                    AppProperties.RTVConfigBlock[SessionID].RTVTimer = -1;
                                    stopUDPSenderThread();
                                }
                                break;

                            default:
                                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadRTV, "Error in application level configuration protocol, close RTV tcp connection!");
                                // Any unrecognized token ends the connection.
                                stopServerThreadRTVOneTCPSession = true;
                                break;
                        }
                    }
                    else
                    {
                        // the RTV client closed the connection
                        keepRunning = false;
                    }
                }
                catch { }
                // Each iteration pauses 50 ms, on top of the up to 500 ms spent waiting in Read.
                Thread.Sleep(50);
            }

            // Cleanup runs on every exit path. The running flag is cleared last, which releases
            // the server waiting at shutdown.
            if (stream != null)
                stream.Close();
            connection.Close();
            runningServerThreadRTVOneTCPSession = false;
        }

        /// <summary>
        /// Writes the chosen settings into the shared RTVConfigBlock entry for SID, then persists
        /// the two flags to the TMConfig columns named by FieldSessionStatus and FilesMCStatus.
        /// </summary>
        private void UpdateSessionTable(Int16 SID, bool SessionStatus, bool MCStatus, int RTVPort, string RTVIPs, string FieldSessionStatus, string FilesMCStatus)
        {
            AppProperties.RTVConfigBlock[SID].SessionStatus = SessionStatus;
            AppProperties.RTVConfigBlock[SID].Multicast = MCStatus;
            AppProperties.RTVConfigBlock[SID].RTVPort = RTVPort;

            AppProperties.RTVConfigBlock[SID].RTVIP = RTVIPs;
            AppProperties.RTVConfigBlock[SID].RTVTimer = 1; //must be 1 immediately after AUTH:

            Common.UpdateSessionStatusInTMTable(SessionStatus, MCStatus, FieldSessionStatus, FilesMCStatus);
        }

        /// <summary>
        /// The sender's fields are set before Start, so the new thread sees them when
        /// ProcessRTVThreadLoop begins. stopRTVSender is cleared so a previously stopped sender
        /// object can run again.
        /// </summary>
        private void StartUDPSenderThread(string destiIP, int destiPort, bool multicast, int SID)
        {
            threadProcessRTVThreadLoop = new Thread(new ThreadStart(RTVSenderObj.ProcessRTVThreadLoop));
            threadProcessRTVThreadLoop.Name = "ServerThreadRTVUDPSender";
            RTVSenderObj.stopRTVSender = false;
            RTVSenderObj.destiPort = destiPort;
            RTVSenderObj.destiIP = destiIP;
            RTVSenderObj.SID = SID;
            Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadRTV, "Starting RTV id=" + SID.ToString() + " upd sender to " + destiIP + ":" + destiPort.ToString() + ".");
            threadProcessRTVThreadLoop.Start();
        }

        /// <summary>
        /// Gives the sender 500 ms to notice stopRTVSender and then aborts it. If no sender was
        /// started, threadProcessRTVThreadLoop is null and the resulting exception is swallowed
        /// after the flag is set.
        /// </summary>
        private void stopUDPSenderThread()
        {
            try
            {
                RTVSenderObj.stopRTVSender = true;
                Thread.Sleep(500);
                threadProcessRTVThreadLoop.Abort();
            }
            catch { }
        }

    }
}
