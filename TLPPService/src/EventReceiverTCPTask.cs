/*
 * Serves one accepted TCP client on its own thread, which the constructor starts, choosing a TLS
 * or plain worker from TLPPProperties.TLPPtcpTLSOn. Each worker reads byte chunks and decodes them
 * as UTF-8. It splits the text on line feeds, keeps any unterminated tail for the next read, and
 * passes each complete line with the client's IP address to
 * processIncomingMessage.processIncomingMsg. The loop ends when stop is set or the peer closes;
 * the TLS worker also stops after 150 seconds without data. Both workers close stream and socket
 * in finally before clearing running.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;

using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using Messages;

namespace TLPPService
{
    class EventReceiverTCPTask
    {
        /// <summary>
        /// Polled once per loop pass; the worker notices it only after the current Read returns or
        /// times out.
        /// </summary>
        public bool stop;
        /// <summary>
        /// Set by the worker thread itself, so it can still read false for a short time after the
        /// constructor returns.
        /// </summary>
        public bool running;
        TcpClient connection;

        public EventReceiverTCPTask(TcpClient connection)
        {
            this.connection = connection;
            if (TLPPProperties.TLPPtcpTLSOn == true)
            {
                // The constructor returns at once; the connection is handled entirely on the new
                // thread.
                new Thread(this.EventReceiverWorkerThreadTCPTLS).Start();
            }
            else
            {
                new Thread(this.EventReceiverWorkerThreadTCP).Start();
            }
        }

        public void EventReceiverWorkerThreadTCPTLS()
        {
            running = true;

            IPEndPoint ip = (IPEndPoint)connection.Client.RemoteEndPoint;
            // A Read with no data for 5 seconds throws, the inner catch swallows it, and the loop
            // re-checks stop and the idle time, so both are tested about every 5 seconds on a
            // silent link.
            connection.ReceiveTimeout = 5000;
            connection.SendTimeout = 5000;

            // Passing false for leaveInnerStreamOpen means closing sslStream also closes the
            // underlying network stream.
            SslStream sslStream = new SslStream(
                connection.GetStream(), false);

            DateTime LastMessageTime = DateTime.Now;
            Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
            // Holds the text after the last line feed seen so far, waiting for the rest of that
            // message.
            string rest = "";

            try
            {
                // Authenticate as server
                sslStream.AuthenticateAsServer(
                    TLPPProperties.SSLCertificate,
                    TLPPProperties.TLPPtcpTLSClientCertRequired,
                    SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12,
                    TLPPProperties.TLPPtcpTLSClientCertCheckRevocation);

                // Display the properties and settings for the authenticated stream.
                DisplayCertificateInformation(sslStream);

                // Loop to wait for the client to send something
                // Until timeout has occured : set to 150 seconds
                while (stop != true && (DateTime.Now.Subtract(LastMessageTime).TotalSeconds < 150))
                {
                    // Read errors, including timeouts, are swallowed here so that one failed read
                    // does not end the connection; only the outer handlers log and close.
                    try
                    {
                        byte[] recvBuf = new byte[connection.ReceiveBufferSize];
                        int bytesRead = sslStream.Read(recvBuf, 0, recvBuf.Length);
                        if (bytesRead > 0)
                        {
                            // Only reads that return data reset the idle clock used by the
                            // 150-second limit.
                            LastMessageTime = DateTime.Now;
                            // messages end with a line feed, an unfinished one waits for its rest in the next read
                            char[] recvChars = new char[bytesRead];
                            // The Decoder keeps state between calls, so a multi-byte character
                            // split across two reads is emitted whole with the next chunk.
                            string message = rest + new string(recvChars, 0, utf8Decoder.GetChars(recvBuf, 0, bytesRead, recvChars, 0));
                            // Example: "<a>\n<b" leaves rest "<b" and processes "<a>"; text with
                            // no line feed gives LastIndexOf -1, so all of it stays in rest and
                            // nothing is processed.
                            rest = message.Substring(message.LastIndexOf('\n') + 1);
                            // RemoveEmptyEntries drops the empty strings that consecutive line
                            // feeds would produce.
                            string[] msgs = message.Substring(0, message.Length - rest.Length).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string m in msgs)
                            {
                                // Trimming '\r' lets CRLF-terminated messages work the same as
                                // LF-terminated ones.
                                string tmpCmdText = m.Trim('\n').Trim('\r');
                                // The TLS worker forwards only lines starting with '<' and
                                // silently drops all others.
                                if (tmpCmdText.Length > 0 && tmpCmdText[0] == '<')
                                {
                                    processIncomingMessage.processIncomingMsg(tmpCmdText, ip.Address.ToString());
                                }
                            }
                        }
                        else
                        {
                            // the client closed the connection, its last message may end without a line feed
                            if (rest.Trim('\r').Length > 0 && rest[0] == '<')
                            {
                                processIncomingMessage.processIncomingMsg(rest.Trim('\r'), ip.Address.ToString());
                            }
                            // A zero-byte read means the peer has closed the connection, so the
                            // loop ends.
                            break;
                        }
                    }
                    catch
                    {
                        Thread.Sleep(10);
                    }
                    Thread.Sleep(10);
                }
            }
            catch (AuthenticationException e)
            {
                // Reached when the handshake fails; finally still closes both streams.
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.EventReceiverTCP, "SSL authentication failed - closing this connection only. " + e.ToString());
            }
            catch (Exception e)
            {
                // Any other exception outside the inner try also ends only this connection.
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.EventReceiverTCP, "SSL authentication failed - closing this connection only. " + e.ToString());
            }
            finally
            {
                sslStream.Close();
                connection.Close();
            }

            // Cleared only after finally has closed the connection, so a false value means its
            // resources are released.
            running = false;
        }

        public void EventReceiverWorkerThreadTCP()
        {
            running = true;

            IPEndPoint ip = (IPEndPoint)connection.Client.RemoteEndPoint;
            // Shorter timeouts than the TLS worker let stop take effect within about half a
            // second; this worker has no idle limit and runs until stop or peer close.
            connection.ReceiveTimeout = 500;
            connection.SendTimeout = 500;

            NetworkStream netStream = connection.GetStream();
            Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
            string rest = "";

            try
            {
                while (stop != true)
                {
                    try
                    {
                        byte[] recvBuf = new byte[connection.ReceiveBufferSize];
                        int bytesRead = netStream.Read(recvBuf, 0, recvBuf.Length);
                        if (bytesRead > 0)
                        {
                            // messages end with a line feed, an unfinished one waits for its rest in the next read
                            char[] recvChars = new char[bytesRead];
                            string message = rest + new string(recvChars, 0, utf8Decoder.GetChars(recvBuf, 0, bytesRead, recvChars, 0));
                            rest = message.Substring(message.LastIndexOf('\n') + 1);
                            string[] msgs = message.Substring(0, message.Length - rest.Length).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string m in msgs)
                            {
                                string tmpCmdText = m.Trim('\n').Trim('\r');
                                // Unlike the TLS worker, every line is forwarded unfiltered,
                                // including one that is empty after trimming '\r'.
                                processIncomingMessage.processIncomingMsg(tmpCmdText, ip.Address.ToString());
                            }
                        }
                        else
                        {
                            // the client closed the connection, its last message may end without a line feed
                            if (rest.Trim('\r').Length > 0)
                            {
                                processIncomingMessage.processIncomingMsg(rest.Trim('\r'), ip.Address.ToString());
                            }
                            break;
                        }
                    }
                    catch
                    {
                        // Backs off 50 ms after a failed or timed-out read before trying again.
                        Thread.Sleep(50);
                    }
                    Thread.Sleep(10);
                }
            }
            catch (Exception e)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.EventReceiverTCP, "Error in TCP listener - closing this connection only. " + e.ToString());
            }
            finally
            {
                netStream.Close();
                connection.Close();
            }

            running = false;
        }

        /// <summary>
        /// Builds one summary of the negotiated TLS session and logs it at Notice level; it is
        /// called once, right after the handshake succeeds.
        /// </summary>
        void DisplayCertificateInformation(SslStream stream)
        {
            StringBuilder message = new StringBuilder();

            message.Append("\r\nSSL Negotiation Summary:\r\n\r\n");

            message.Append("Cipher: " + stream.CipherAlgorithm + " strength " + stream.CipherStrength + "\r\n");
            message.Append("Hash: " + stream.HashAlgorithm + "\r\n"); // Mono throws on HashStrength
            message.Append("Key exchange: " + stream.KeyExchangeAlgorithm + " strength " + stream.KeyExchangeStrength + "\r\n");
            message.Append("Protocol: " + stream.SslProtocol + "\r\n\r\n");

            message.Append("Is authenticated: " + stream.IsAuthenticated + " as server? " + stream.IsServer + "\r\n");
            message.Append("IsSigned: " + stream.IsSigned + "\r\n");
            message.Append("Is Encrypted: " + stream.IsEncrypted + "\r\n\r\n");

            message.Append("Can read: " + stream.CanRead + ", write " + stream.CanWrite + "\r\n");
            message.Append("Can timeout: " + stream.CanTimeout + "\r\n\r\n");

            // Shows the configured revocation flag passed to AuthenticateAsServer, not the result
            // of a check.
            message.Append("Certificate revocation list checked: " + TLPPProperties.TLPPtcpTLSClientCertCheckRevocation + "\r\n"); // Mono: CheckCertRevocationStatus not implemented

            X509Certificate localCertificate = stream.LocalCertificate;
            if (stream.LocalCertificate != null)
            {
                message.Append("Local cert was issued to " + localCertificate.Subject + " and is valid from "
                    + localCertificate.GetEffectiveDateString() + " until " + localCertificate.GetExpirationDateString() + ".\r\n");
            }
            else
            {
                message.Append("Local certificate is null.\r\n");
            }

            X509Certificate remoteCertificate = stream.RemoteCertificate;

            // No client certificate is present when the client sent none, which the handshake
            // accepts only if a client certificate is not required.
            if (stream.RemoteCertificate != null)
            {
                message.Append("Remote cert was issued to " + remoteCertificate.Subject + " and is valid from "
                    + remoteCertificate.GetEffectiveDateString() + " until " + remoteCertificate.GetExpirationDateString() + ".\r\n");
            }
            else
            {
                message.Append("Remote certificate is null.\r\n");
            }

            Logging.logMessage(Logging.SyslogSeverityTypes.Notice, Logging.TLPPModuleNames.EventReceiverTCP, message.ToString());
        }
    }
}
