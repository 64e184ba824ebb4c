/*
 * Drains a shared event buffer in a worker loop, turns each event into one RFC 5424 or RFC 3164
 * syslog line, and sends it by UDP, TCP or TLS to the configured receiver. A connection is opened
 * on the first send and kept in fields for later messages. A send error closes it, so the next
 * attempt reconnects after a pause of up to ten seconds. The loop runs until
 * StopThreadSyslogSender is set, then closes everything and clears isRunningThreadSyslogSender.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace EventToSyslogService
{
    class SyslogSender
    {
        /// <summary>
        /// Set true on entry and false only after the loop has ended and the connections are
        /// closed, so another thread can wait on it for a full stop.
        /// </summary>
        public bool isRunningThreadSyslogSender = false;
        /// <summary>
        /// Read before each pass, before each event and during the retry pause, so a stop takes
        /// effect within one send, one 100 ms sleep or one 500 ms retry step.
        /// </summary>
        public bool StopThreadSyslogSender = false;

        /// <summary>
        /// These three stay null until the first send; closeConnection sets them back to null,
        /// which is what makes the next send reconnect.
        /// </summary>
        private UdpClient udpClient;
        private TcpClient tcpClient;
        private Stream tcpStream;

        public void startThreadSyslogSender()
        {
            isRunningThreadSyslogSender = true;
            while (!StopThreadSyslogSender)
            {
                // With nothing queued, the loop polls every 100 ms.
                if (AppProperties.EventBuffer.Count == 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                try
                {
                    // An event leaves the buffer once it is sent
                    foreach (DefinitionEventRFC5424.EventRFC5424Object m in AppProperties.EventBuffer)
                    {
                        if (StopThreadSyslogSender)
                            break;
                        sendMessage(formatMessage(m));
                        // Removal comes after sendMessage returns. When the send throws, control
                        // jumps to the catch with the event still in the buffer, so it is sent
                        // again after the pause.
                        AppProperties.EventBuffer.RemoveMessages(1);
                    }
                }
                catch (Exception ex)
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.ETSSModuleNames.SyslogSender, "Error sending to syslog receiver " + AppProperties.SyslogReceiver + ":" + AppProperties.SyslogPort + ", retry in 10 sec.! " + ex.Message);
                    // Closing here forces a fresh connection; the wait is 20 × 500 ms = 10 s
                    // unless a stop cuts it short.
                    closeConnection();
                    for (int i = 0; i < 20 && !StopThreadSyslogSender; i++)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
            closeConnection();
            isRunningThreadSyslogSender = false;
        }

        // SyslogProtocol: 0 UDP, 1 TCP, 2 TCP with TLS; TCP messages end with a line feed
        private void sendMessage(string message)
        {
            // UTF-8 only when both the RFC 5424 format and its Unicode option are on. Otherwise
            // ASCII turns every non-ASCII character into '?'.
            Encoding encoding = (AppProperties.SyslogRFC5424 && AppProperties.RFC5424OptionUnicode) ? Encoding.UTF8 : Encoding.ASCII;
            if (AppProperties.SyslogProtocol == 0)
            {
                // The UdpClient is not connected. Each Send names host and port, so no connection
                // state has to be rebuilt after an error.
                if (udpClient == null)
                    udpClient = new UdpClient();
                byte[] data = encoding.GetBytes(message);
                udpClient.Send(data, data.Length, AppProperties.SyslogReceiver, AppProperties.SyslogPort);
            }
            else
            {
                // Any protocol value other than 0 takes the TCP path; only 2 adds TLS on top of
                // the same socket.
                if (tcpStream == null)
                {
                    tcpClient = new TcpClient(AppProperties.SyslogReceiver, AppProperties.SyslogPort);
                    tcpStream = tcpClient.GetStream();
                    if (AppProperties.SyslogProtocol == 2)
                    {
                        SslStream sslStream = new SslStream(tcpStream, false, new RemoteCertificateValidationCallback(validateServerCertificate));
                        // The receiver name doubles as the TLS server name; whether the handshake
                        // passes is decided by validateServerCertificate.
                        sslStream.AuthenticateAsClient(AppProperties.SyslogReceiver);
                        tcpStream = sslStream;
                    }
                }
                // TCP frames end at the line feed; formatMessage removes line breaks from the
                // text, so one event never spans two frames.
                byte[] data = encoding.GetBytes(message + "\n");
                tcpStream.Write(data, 0, data.Length);
                tcpStream.Flush();
            }
        }

        private static bool validateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // With the ignore option set, any certificate passes; otherwise only one with no
            // policy errors at all.
            return AppProperties.RFC5424OptionIgnorSSLErrors || sslPolicyErrors == SslPolicyErrors.None;
        }

        private void closeConnection()
        {
            // Errors from Close are swallowed and the fields are nulled either way, so a failed
            // close still leaves the sender ready to reconnect.
            try
            {
                if (tcpStream != null)
                    tcpStream.Close();
                if (tcpClient != null)
                    tcpClient.Close();
                if (udpClient != null)
                    udpClient.Close();
            }
            catch { }
            tcpStream = null;
            tcpClient = null;
            udpClient = null;
        }

        // RFC 5424: <PRI>VERSION TIMESTAMP HOSTNAME APP-NAME PROCID MSGID SD MSG, else RFC 3164: <PRI>Mmm dd hh:mm:ss HOSTNAME TAG: MSG
        internal static string formatMessage(DefinitionEventRFC5424.EventRFC5424Object m)
        {
            // PRI is facility × 8 + severity: facility 1 with level 3 gives "<11>".
            string priority = "<" + (m.EventFacility * 8 + m.EventLevel) + ">";
            // CR is dropped and LF becomes a space, so "a\r\nb" becomes "a b".
            string message = m.EventMessage.Replace("\r", "").Replace('\n', ' ');
            if (AppProperties.SyslogRFC5424)
            {
                DateTime time = AppProperties.RFC5424OptionInUTC ? m.EventDateTime.ToUniversalTime() : m.EventDateTime.ToLocalTime();
                // A UTC timestamp ends in "Z", a local one in its offset such as "+02:00"; the ms
                // option adds three fraction digits.
                string timestamp = time.ToString(AppProperties.RFC5424OptionTimestampMS ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
                    + (AppProperties.RFC5424OptionInUTC ? "Z" : time.ToString("zzz", CultureInfo.InvariantCulture));
                // The structured-data field is always "-". With the Unicode option on, a byte
                // order mark precedes the text to mark it as UTF-8.
                return priority + m.EventVersion + " " + timestamp + " " + headerField(m.EventHostName) + " " + headerField(m.EventAppName) + " "
                    + headerField(m.EventProgID) + " " + headerField(m.EventMsgID) + " - " + (AppProperties.RFC5424OptionUnicode ? "\uFEFF" : "") + message;
            }
            DateTime localTime = m.EventDateTime.ToLocalTime();
            // The day is padded with a space to two places, so day 5 prints as " 5". The invariant
            // culture keeps English month names whatever the machine locale.
            return priority + localTime.ToString("MMM ", CultureInfo.InvariantCulture) + localTime.Day.ToString().PadLeft(2) + localTime.ToString(" HH:mm:ss", CultureInfo.InvariantCulture)
                + " " + headerField(m.EventHostName) + " " + headerField(m.EventAppName) + ": " + message;
        }

        // Header fields hold no spaces, an empty field is "-"
        private static string headerField(string field)
        {
            // "my host" becomes "my_host", and null or "" becomes "-", so every header keeps its
            // field count.
            return String.IsNullOrEmpty(field) ? "-" : field.Replace(' ', '_');
        }
    }
}
