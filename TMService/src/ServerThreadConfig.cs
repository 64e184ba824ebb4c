/*
 * Runs the TCP listener for TLPP client configuration requests. The start method, which blocks,
 * opens a listener on the configured IP and port and starts a separate thread that accepts clients
 * and wraps each in a session object kept in a list. The calling thread then polls
 * StopThreadConfigLoop every 500 ms. When the flag is set, it aborts the accept thread, asks each
 * session to stop, waits for each one in turn, and closes the listener. Any exception is logged
 * and followed by a call to TM.requestedRunLevelDown(6). isRunningThreadConfig stays true from
 * start until the method returns.
 */
namespace TMService
{
    using System;
    using System.Collections;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    internal class ServerThreadConfig
    {
        public bool isRunningThreadConfig;
        public bool StopThreadConfigLoop;
        /// <summary>
        /// Filled by the accept thread and read during shutdown by the loop thread.
        /// </summary>
        private ArrayList threadsConfig = new ArrayList();
        private TcpListener ServerConfig;

        public void startThreadConfigListenerLoop()
        {
            try
            {
                this.isRunningThreadConfig = true;
                this.ServerConfig = new TcpListener(IPAddress.Parse(AppProperties.TMConfigBindToIP), AppProperties.TMConfigPort);
                this.ServerConfig.Start();
                Thread thread = new Thread(new ThreadStart(this.RunServerConfigListener)) {
                    Name = "ServerThreadConfigListener"
                };
                thread.Start();
                Logging.logMessage(Logging.SyslogSeverityTypes.Debug, Logging.TMModuleNames.ServerThreadConfig, "Server loop for TLPP client configuration requests started...");
                // Blocks the caller until another thread sets StopThreadConfigLoop.
                while (!this.StopThreadConfigLoop)
                {
                    Thread.Sleep(500);
                }
                try
                {
                    // Any exception from Abort is swallowed so that shutdown continues on to the
                    // sessions.
                    thread.Abort();
                }
                catch
                {
                }
                // Sessions are stopped one at a time; each wait lasts until that session clears
                // its running flag.
                foreach (ServerThreadConfigOneTCPSession session in this.threadsConfig)
                {
                    session.stop = true;
                    while (session.running)
                    {
                        Thread.Sleep(500);
                    }
                }
                this.ServerConfig.Stop();
            }
            catch (Exception exception)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.ServerThreadConfig, "Error in server loop for TLPP client configuration requests: " + exception.Message);
                TM.requestedRunLevelDown(6);
            }
            this.isRunningThreadConfig = false;
        }

        private void RunServerConfigListener()
        {
            while (true)
            {
                TcpClient client = this.ServerConfig.AcceptTcpClient();
                this.threadsConfig.Add(new ServerThreadConfigOneTCPSession(client));
            }
        }
    }
}
