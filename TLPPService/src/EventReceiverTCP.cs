using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Threading;


namespace TLPPService
{
    /// <summary>
    /// Accepts TCP event senders. Each connection gets an EventReceiverTCPTask with its own thread.
    /// </summary>
    class EventReceiverTCP
    {
        #region "Class Variables"

        public bool isRunningThreadEventReceiverClient = false;
        public bool StopThreadEventReceiverClient = false;
        public string EventReceiverClientCommand = "";
        public bool jobExecutingEventReceiverClient = false;

        private TcpListener ServerData = null;

        private ArrayList threadsData = new ArrayList();

        #endregion

        public void startThreadServerTCPMesssagesLoop()
        {
            try
            {

                // Similar with using TCP IOCP
                IPEndPoint ipEP = new IPEndPoint(TLPPProperties.InterfaceBindTo, TLPPProperties.TLPPtcpReceiverPort);
                ServerData = new TcpListener(ipEP);
                ServerData.Start();


                // Accepting runs on a separate thread so this one can poll the stop flag every 500
                // ms.
                Thread threadServerData = new Thread(RunServerMessageTCPListener);
                threadServerData.Start();

                // log if syslog server is startet
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TLPPModuleNames.EventReceiverTCP, "Tcp listener startet on tcp port " + Convert.ToString(TLPPProperties.TLPPtcpReceiverPort));

                // Generate self signed cert, if no certificate was generated before
                if (TLPPProperties.TLPPtcpTLSCertSelfSigned)
                {
                    CertificateSubs.generateSelfSignedCertificate();
                }

                isRunningThreadEventReceiverClient = true;

                // In loop until service kill thread, not like the old ThreadPool open new senddata thread for each just incomming message                  
                while (!StopThreadEventReceiverClient)
                {
                        System.Threading.Thread.Sleep(500);
                }

                // stop and wait until all communication between the server and all client is stopped
                threadServerData.Abort();

                // Each task is told to stop, then waited on until it clears running.
                foreach (EventReceiverTCPTask task in threadsData)
                {
                    task.stop = true;
                    while (task.running) System.Threading.Thread.Sleep(500);
                }

                // The listener is stopped only after all tasks have ended.
                ServerData.Stop();

            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.EventReceiverTCP, "Error in tcp listener, closing port now! " + ex.Message);
                TLPP.requestedRunLevelDown(TLPP.RunLevel.GettingTLPPConfig);
            }
            isRunningThreadEventReceiverClient = false;
        }

        // server listen thread
        public void RunServerMessageTCPListener()
        {
            while (true)
            {
                // Accept connection
                TcpClient client = ServerData.AcceptTcpClient();
                // AcceptTcpClient blocks. The task starts its thread in its constructor. Entries
                // are only ever added to threadsData.
                threadsData.Add(new EventReceiverTCPTask(client));
            }
        }
    }
}
