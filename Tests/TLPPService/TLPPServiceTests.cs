/*
 * Drives the TLPP service in-process through its static TLPPProperties: syslog parsing, filter
 * chains, the per-minute statistics, the UDP and TCP/TLS receivers, the configuration client
 * against a fake TM, the run-level loop and the rescue file. Each test starts from the state the
 * constructor resets and reads results back from the event buffers or statistics objects. Loops
 * run on their own threads, are awaited with WaitFor and are told to stop in finally blocks, so
 * later tests find no stray thread taking events or holding a port.
 */
extern alias tlpp;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Xunit;
using tlpp::TLPPService;

namespace Tests
{
    using FilterLanguage;

    // the TLPP keeps its state in static TLPPProperties: its tests run one after another
    [CollectionDefinition("TLPP", DisableParallelization = true)]
    public class TLPPCollection { }

    [Collection("TLPP")]
    public class TLPPServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the static buffers, statistics, DOS flag,
        /// TLPP number and syslog format switches are reset before each one; the TLPP number 1 is
        /// what parsed events carry as EventTLPPNo.
        /// </summary>
        public TLPPServiceTests()
        {
            TLPPProperties.IncomingEventBuffer.ClearMessages();
            TLPPProperties.OutgoingEventBuffer.ClearMessages();
            TLPPProperties.TLPPStatictics = new Messages.TLPPStaticticsObject();
            TLPPProperties.ddosDetected = false;
            TLPPProperties.TLPPId = 1;
            TLPPProperties.TLPPSyslogFormatAuto = true;
            TLPPProperties.TLPPSyslogFormatRfc5424only = false;
            TLPPProperties.InterfaceBindTo = IPAddress.Loopback;
            typeof(TLPP).GetMethod("prepareDNSNamesCache", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port; its number is read and the
        /// listener released so a receiver or fake TM can bind it next.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 50 ms for seconds*20 rounds and returns one last evaluation, so the default
        /// 10 seconds gives at most 200 polls and the result is true once the condition holds at
        /// the end.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            for (int i = 0; i < seconds * 20 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// The count check holds only if the buffer was empty before, which the constructor and the
        /// GetMessage of the previous call keep true.
        /// </summary>
        static DefinitionEventMessageList.EventMessageObject Received(string line)
        {
            processIncomingMessage.processIncomingMsg(line, "127.0.0.1");
            Assert.Equal(1, TLPPProperties.IncomingEventBuffer.Count);
            return TLPPProperties.IncomingEventBuffer.GetMessage();
        }

        [Fact]
        public void Rfc5424LineGivesHeaderFieldsStructuredDataAndMessage()
        {
            // PRI 165 splits as facility 20 * 8 + level 5; the tab inside the text is expected
            // back as a space.
            var m = Received("<165>1 2003-10-11T22:14:15.003Z mymachine.example.com evntslog 1234 ID47 [exampleSDID@32473 iut=\"3\" eventSource=\"Application\"] An application\tevent");
            Assert.Equal(new object[] { (byte)20, (byte)5, (byte)1, "mymachine.example.com", "evntslog", "1234", "ID47", "exampleSDID@32473 iut=\"3\" eventSource=\"Application\"", "An application event", 1 },
                new object[] { m.EventFacility, m.EventLevel, m.EventVersion, m.EventHostName, m.EventAppName, m.EventProgID, m.EventMsgID, m.EventSDother, m.EventMessage, m.EventTLPPNo });
            Assert.Equal(new DateTime(2003, 10, 11, 22, 14, 15, 3), m.EventDateTime);

            // PRI 34 gives facility 4 and level 2; the nil PROCID stays a literal dash while nil
            // structured data becomes an empty string.
            m = Received("<34>1 2003-10-11T22:14:15.003Z mymachine.example.com su - ID47 - 'su root' failed for lonvick on /dev/pts/8");
            Assert.Equal(new object[] { (byte)4, (byte)2, "su", "-", "", "'su root' failed for lonvick on /dev/pts/8" },
                new object[] { m.EventFacility, m.EventLevel, m.EventAppName, m.EventProgID, m.EventSDother, m.EventMessage });

            // the SD elements timeQuality, origin and meta go to their own fields, their parameters without the name
            m = Received("<14>1 2003-10-11T22:14:15Z host app - - [timeQuality tzKnown=\"1\"][origin ip=\"192.0.2.7\"][meta sequenceId=\"29\"] text");
            Assert.Equal(new[] { "tzKnown=\"1\"", "ip=\"192.0.2.7\"", "sequenceId=\"29\"", "text" },
                new[] { m.EventSDtimeQuality, m.EventSDorigin, m.EventSDmeta, m.EventMessage });
        }

        [Fact]
        public void Rfc5424LineWithoutMessageOrWithBracketsInTheMessageIsTaken()
        {
            // nil structured data and no message text, the line ending at the dash or right after the header
            var m = Received("<14>1 2003-10-11T22:14:15Z host app - ID1 -");
            Assert.Equal(new[] { "host", "ID1", "", "" }, new[] { m.EventHostName, m.EventMsgID, m.EventSDother, m.EventMessage });
            m = Received("<14>1 2003-10-11T22:14:15Z host app - ID1 ");
            Assert.Equal(new[] { "host", "ID1", "" }, new[] { m.EventHostName, m.EventMsgID, m.EventMessage });

            // brackets in the message text are no structured data; timeQuality without parameters
            m = Received("<14>1 2003-10-11T22:14:15Z host app - - [timeQuality][exampleSDID@32473 iut=\"3\"] see [time] and [meta x] in [orig]");
            Assert.Equal(new[] { "", "", "exampleSDID@32473 iut=\"3\"", "see [time] and [meta x] in [orig]" },
                new[] { m.EventSDtimeQuality, m.EventSDmeta, m.EventSDother, m.EventMessage });
        }

        [Fact]
        public void ShortIncomingBufferOverflowsNowAndThenDoNotStopTheTlpp()
        {
            // Both private static fields are reached by reflection, to check that the overflows
            // requested no run-level change and to undo one if they did.
            FieldInfo requested = typeof(TLPP).GetField("threadRequestedRunLevel", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo ongoing = typeof(TLPP).GetField("goDownToRunLevelIsOngoing", BindingFlags.NonPublic | BindingFlags.Static);
            // 16384 events fill the incoming buffer, so the next processed line is dropped; the
            // final count check depends on this capacity.
            for (int i = 0; i < 16384; i++)
                TLPPProperties.IncomingEventBuffer.AddMessage(DateTime.UtcNow, 1, 5, 0, "host", "", "", "", "", "full", "", "", "", "", "", "", 0, 0, 0, 0, 0, 1, DateTime.UtcNow, "", "", 0);
            try
            {
                // ten times: one event dropped on a full buffer, then the buffer has room again
                for (int i = 0; i < 10; i++)
                {
                    // Per round the count stays 16384 for the dropped line, falls to 16383 by
                    // GetMessage and returns to 16384 with the taken line, so after ten rounds it
                    // ends where it began.
                    processIncomingMessage.processIncomingMsg("<12>dropped " + i, "127.0.0.1");
                    TLPPProperties.IncomingEventBuffer.GetMessage();
                    processIncomingMessage.processIncomingMsg("<12>taken " + i, "127.0.0.1");
                }
                // threadRequestedRunLevel still holding -1, the value the finally block also
                // restores, shows the overflows asked for no run-level change.
                Assert.Equal((short)-1, requested.GetValue(null));
                Assert.Equal(16384, TLPPProperties.IncomingEventBuffer.Count);
            }
            finally
            {
                // Restored even when an assertion fails, since a pending run-level request or an
                // ongoing run-down would leak into the later tests of the collection.
                requested.SetValue(null, (short)-1);
                ongoing.SetValue(null, false);
                TLPPProperties.IncomingEventBuffer.ClearMessages();
            }
        }

        [Fact]
        public void Rfc3164LineKeepsTheWholeMessageAndTakesTheHostFromTheSender()
        {
            var m = Received("<13>Oct 11 22:14:15 mymachine su: 'su root' failed");
            Assert.Equal(new object[] { (byte)1, (byte)5, (byte)0, "localhost", "Oct 11 22:14:15 mymachine su: 'su root' failed" },
                new object[] { m.EventFacility, m.EventLevel, m.EventVersion, m.EventHostName, m.EventMessage });

            // set to RFC 3164 only, a RFC 5424 line is not taken apart either
            TLPPProperties.TLPPSyslogFormatAuto = false;
            // With automatic detection and RFC 5424-only both off, only the PRI is removed, so the
            // version digit and header stay in the message.
            m = Received("<13>1 2003-10-11T22:14:15.003Z host app - - - text");
            Assert.Equal("2003-10-11T22:14:15.003Z host app - - - text", m.EventMessage);
        }

        // filters as FLTR delivers them, chained left to right by FilterDetailsAnd; the filter thread forwards or drops
        [Theory]
        [InlineData(true, false, 3, "good", true)]    // level below 4 AND host good
        [InlineData(true, false, 3, "bad", false)]
        [InlineData(true, false, 5, "good", false)]
        [InlineData(false, false, 5, "good", true)]   // level below 4 OR host good
        [InlineData(false, false, 5, "bad", false)]
        [InlineData(false, true, 7, "good", false)]   // (level below 4 OR host good) AND not debug
        [InlineData(false, true, 6, "good", true)]
        public void FilterChainForwardsOrDrops(bool firstAnd, bool threeFilters, byte level, string host, bool forwarded)
        {
            // The first program exits false for a level above 3, the second exits true for host
            // good, the third exits false for level 7.
            string[] code = {
                "if(level, >, \"3\")\r\n{\r\nexit(false)\r\n}\r\nexit(true)\r\n",
                "if(hostname, =, \"good\")\r\n{\r\nexit(true)\r\n}\r\nexit(false)\r\n",
                "if(level, =, \"7\")\r\n{\r\nexit(false)\r\n}\r\nexit(true)\r\n" };
            // Each FilterDetailsAnd joins a filter to the next, true as AND and false as OR.
            // Example: flags false, true with level 6 and host good give (false OR true) AND true,
            // forwarded; level 7 fails the third filter and is dropped.
            bool[] and = { firstAnd, true, false };
            TLPPProperties.TLPPFilterDetailsObject = new Messages.FilterDetailsObject[threeFilters ? 3 : 2];
            for (int i = 0; i < TLPPProperties.TLPPFilterDetailsObject.Length; i++)
            {
                TLPPProperties.TLPPFilterDetailsObject[i].FilterDetailsName = "f" + i;
                TLPPProperties.TLPPFilterDetailsObject[i].FilterDetailsAnd = and[i];
                TLPPProperties.TLPPFilterDetailsObject[i].FilterProgCode = code[i];
            }
            // Called once the definitions are stored and before the loop thread starts taking
            // events.
            FilterThread.setupFilterObjects();
            FilterThread filter = new FilterThread();
            new Thread(filter.startThreadFilterLoop).Start();
            try
            {
                TLPPProperties.IncomingEventBuffer.AddMessage(DateTime.UtcNow, 1, level, 0, host, "", "", "", "", "text", "", "", "", "", "", "", 0, 0, 0, 0, 0, 1, DateTime.UtcNow, "", "", 0);
                // An empty buffer with no job running means the event was taken and its pass
                // finished; the extra 100 ms lets the outcome reach the outgoing buffer or the
                // drop counter.
                Assert.True(WaitFor(() => TLPPProperties.IncomingEventBuffer.Count == 0 && !FilterThread.jobExecutingEventFilter));
                Thread.Sleep(100);
                Assert.Equal(forwarded ? 1 : 0, TLPPProperties.OutgoingEventBuffer.Count);
                Assert.Equal(forwarded ? 0 : 1, TLPPProperties.TLPPStatictics.TLPPEventsDroppedLastMin);
            }
            finally
            {
                filter.StopThreadEventFilter = true;
            }
        }

        // a definition without program code passes; the filters after it keep their own place in the chain
        [Theory]
        [InlineData(5, "bad", false)]   // (pass AND level below 4) OR host good
        [InlineData(3, "bad", true)]
        [InlineData(5, "good", true)]
        public void FilterDefinitionWithoutCodeKeepsTheFollowingFiltersInPlace(byte level, string host, bool forwarded)
        {
            string[] code = { "", "if(level, >, \"3\")\r\n{\r\nexit(false)\r\n}\r\nexit(true)\r\n", "if(hostname, =, \"good\")\r\n{\r\nexit(true)\r\n}\r\nexit(false)\r\n" };
            TLPPProperties.TLPPFilterDetailsObject = new Messages.FilterDetailsObject[3];
            for (int i = 0; i < 3; i++)
            {
                TLPPProperties.TLPPFilterDetailsObject[i].FilterDetailsName = "f" + i;
                // Only the empty first definition has the AND flag. Traced: level 5, host bad
                // gives (true AND false) OR false, dropped; level 3 turns the middle term true;
                // host good forwards through the last filter.
                TLPPProperties.TLPPFilterDetailsObject[i].FilterDetailsAnd = i == 0;
                TLPPProperties.TLPPFilterDetailsObject[i].FilterProgCode = code[i];
            }
            FilterThread.setupFilterObjects();
            FilterThread filter = new FilterThread();
            new Thread(filter.startThreadFilterLoop).Start();
            try
            {
                TLPPProperties.IncomingEventBuffer.AddMessage(DateTime.UtcNow, 1, level, 0, host, "", "", "", "", "text", "", "", "", "", "", "", 0, 0, 0, 0, 0, 1, DateTime.UtcNow, "", "", 0);
                Assert.True(WaitFor(() => TLPPProperties.IncomingEventBuffer.Count == 0 && !FilterThread.jobExecutingEventFilter));
                Thread.Sleep(100);
                Assert.Equal(forwarded ? 1 : 0, TLPPProperties.OutgoingEventBuffer.Count);
            }
            finally
            {
                filter.StopThreadEventFilter = true;
            }
        }

        /// <summary>
        /// Invokes the private per-minute handler with a null sender and null arguments, so a
        /// statistics minute runs at once instead of waiting for the timer.
        /// </summary>
        static void OneMinute(StatisticTimer timer)
        {
            typeof(StatisticTimer).GetMethod("oneMinuteTimerEvent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(timer, new object[] { null, null });
        }

        [Fact]
        public void StatisticsMinuteHandsOverCountersAndDosAlarmDropsEventsForAMinute()
        {
            StatisticTimer timer = new StatisticTimer();
            // Thresholds of 1, 2 and 3 events per minute, so the four lines below go past the DOS
            // value 3.
            TLPPProperties.TLPPEventMinAlarm = 1;
            TLPPProperties.TLPPEventMaxAlarm = 2;
            TLPPProperties.TLPPEventDOSAttack = 3;
            for (int i = 0; i < 4; i++)
                processIncomingMessage.processIncomingMsg("<12>warning " + i, "127.0.0.1");
            TLPPProperties.TLPPStatictics.TLPPWarningEventsReceivedLastMin = 4;
            // The minute copies the counters into TLPPStaticticsToSend, resets the current ones
            // and, with 4 events against the DOS value 3, sets ddosDetected.
            OneMinute(timer);
            Assert.Equal(4, TLPPProperties.TLPPStaticticsToSend.TLPPEventsReceivedLastMin);
            Assert.Equal(4, TLPPProperties.TLPPStaticticsToSend.TLPPWarningEventsReceivedLastMin);
            Assert.Equal(0, TLPPProperties.TLPPStatictics.TLPPEventsReceivedLastMin);
            Assert.True(TLPPProperties.ddosDetected);

            // while (D)DOS is detected, incoming events are dropped; the next minute lifts it
            processIncomingMessage.processIncomingMsg("<12>dropped", "127.0.0.1");
            Assert.Equal(4, TLPPProperties.IncomingEventBuffer.Count);
            OneMinute(timer);
            // No events arrived in the second minute, so the alarm is lifted and the handed-over
            // count is 0.
            Assert.False(TLPPProperties.ddosDetected);
            Assert.Equal(0, TLPPProperties.TLPPStaticticsToSend.TLPPEventsReceivedLastMin);
            // These thresholds are static and the constructor does not reset them, so they go back
            // to 0 for the later tests.
            TLPPProperties.TLPPEventMinAlarm = TLPPProperties.TLPPEventMaxAlarm = TLPPProperties.TLPPEventDOSAttack = 0;
        }

        [Fact]
        public void UdpReceiverTakesSyslogDatagrams()
        {
            TLPPProperties.TLPPupdReceiverPort = FreePort();
            EventReceiverUDP receiver = new EventReceiverUDP();
            new Thread(receiver.startThreadServerUPDMesssagesLoop).Start();
            try
            {
                Assert.True(WaitFor(() => receiver.isRunningThreadEventReceiverClient));
                using (UdpClient client = new UdpClient())
                {
                    // One datagram with two lines separated by a line feed yields two events: an
                    // RFC 5424 one and a bare PRI line.
                    byte[] data = Encoding.UTF8.GetBytes("<14>1 2024-01-02T03:04:05Z host1 app1 42 M1 - over udp\n<11>second line");
                    client.Send(data, data.Length, "127.0.0.1", TLPPProperties.TLPPupdReceiverPort);
                }
                Assert.True(WaitFor(() => TLPPProperties.IncomingEventBuffer.Count == 2));
                Assert.Equal("over udp", TLPPProperties.IncomingEventBuffer.GetMessage().EventMessage);
                Assert.Equal("second line", TLPPProperties.IncomingEventBuffer.GetMessage().EventMessage);
            }
            finally
            {
                // The loop is asked to stop and awaited so the port and the shared buffer are left
                // alone for the next test.
                receiver.StopThreadEventReceiverClient = true;
                WaitFor(() => !receiver.isRunningThreadEventReceiverClient);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TcpReceiverTakesSyslogLinesAlsoOverTlsWithSelfSignedCertificate(bool tls)
        {
            TLPPProperties.TLPPtcpReceiverPort = FreePort();
            TLPPProperties.TLPPtcpTLSOn = tls;
            TLPPProperties.TLPPtcpTLSCertSelfSigned = tls;
            EventReceiverTCP receiver = new EventReceiverTCP();
            new Thread(receiver.startThreadServerTCPMesssagesLoop).Start();
            try
            {
                Assert.True(WaitFor(() => receiver.isRunningThreadEventReceiverClient, 60));
                using (TcpClient client = new TcpClient("127.0.0.1", TLPPProperties.TLPPtcpReceiverPort))
                {
                    Stream stream = client.GetStream();
                    if (tls)
                    {
                        // The callback accepts any certificate, as a self-signed one would fail
                        // the normal chain check; the thumbprint comparison instead checks that it
                        // is the receiver's own TLPPProperties.SSLCertificate.
                        SslStream ssl = new SslStream(stream, false, (s, c, ch, e) => true);
                        // SslProtocols.Tls asks for TLS 1.0, with no client certificate and no
                        // revocation check.
                        ssl.AuthenticateAsClient("localhost", null, SslProtocols.Tls, false);
                        Assert.Equal(TLPPProperties.SSLCertificate.Thumbprint, new System.Security.Cryptography.X509Certificates.X509Certificate2(ssl.RemoteCertificate).Thumbprint);
                        stream = ssl;
                    }
                    byte[] data = Encoding.UTF8.GetBytes("<13>1 2024-01-02T03:04:05Z host2 app2 7 M2 [origin ip=\"10.0.0.1\"] over tcp\n");
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    Assert.True(WaitFor(() => TLPPProperties.IncomingEventBuffer.Count == 1));
                }
                var m = TLPPProperties.IncomingEventBuffer.GetMessage();
                Assert.Equal(new[] { "host2", "app2", "over tcp" }, new[] { m.EventHostName, m.EventAppName, m.EventMessage });
            }
            finally
            {
                receiver.StopThreadEventReceiverClient = true;
                WaitFor(() => !receiver.isRunningThreadEventReceiverClient);
            }
        }

        /// <summary>
        /// Waits up to 60 s for the receiver, connects, and returns the plain network stream or an
        /// SslStream authenticated with the given protocols; the 5 s receive timeout bounds
        /// blocking reads.
        /// </summary>
        static Stream ConnectToTcpReceiver(EventReceiverTCP receiver, TcpClient client, bool tls, SslProtocols protocols)
        {
            Assert.True(WaitFor(() => receiver.isRunningThreadEventReceiverClient, 60));
            client.Connect("127.0.0.1", TLPPProperties.TLPPtcpReceiverPort);
            client.ReceiveTimeout = 5000;
            if (!tls)
                return client.GetStream();
            SslStream ssl = new SslStream(client.GetStream(), false, (s, c, ch, e) => true);
            ssl.AuthenticateAsClient("localhost", null, protocols, false);
            return ssl;
        }

        /// <summary>
        /// Sets a free port with TLS and the self-signed certificate switched together and starts
        /// the loop; callers wait for it through ConnectToTcpReceiver and must stop it.
        /// </summary>
        static EventReceiverTCP StartTcpReceiver(bool tls)
        {
            TLPPProperties.TLPPtcpReceiverPort = FreePort();
            TLPPProperties.TLPPtcpTLSOn = tls;
            TLPPProperties.TLPPtcpTLSCertSelfSigned = tls;
            EventReceiverTCP receiver = new EventReceiverTCP();
            new Thread(receiver.startThreadServerTCPMesssagesLoop).Start();
            return receiver;
        }

        [Fact]
        public void TlsReceiverTakesTls12Clients()
        {
            EventReceiverTCP receiver = StartTcpReceiver(true);
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    SslStream ssl = (SslStream)ConnectToTcpReceiver(receiver, client, true, SslProtocols.Tls12);
                    Assert.Equal(SslProtocols.Tls12, ssl.SslProtocol);
                    byte[] data = Encoding.UTF8.GetBytes("<13>over tls 1.2\n");
                    ssl.Write(data, 0, data.Length);
                    Assert.True(WaitFor(() => TLPPProperties.IncomingEventBuffer.Count == 1));
                }
            }
            finally
            {
                receiver.StopThreadEventReceiverClient = true;
                WaitFor(() => !receiver.isRunningThreadEventReceiverClient);
            }
        }

        // syslog over TCP: each message ends with a line feed, however the reads cut the stream
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TcpReceiverJoinsMessagesSplitAcrossReads(bool tls)
        {
            EventReceiverTCP receiver = StartTcpReceiver(tls);
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    Stream stream = ConnectToTcpReceiver(receiver, client, tls, SslProtocols.Tls);
                    // The writes cut the first message in two, carry the second whole and split
                    // the third before its end, so only the line feeds can delimit messages.
                    foreach (string part in new[] { "<13>1 2024-01-02T03:04:05Z host2 app2 7 M2 - first ", "half\n<14>second\n<15>thi", "rd\n" })
                    {
                        byte[] data = Encoding.UTF8.GetBytes(part);
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                        Thread.Sleep(300);
                    }
                    Assert.True(WaitFor(() => TLPPProperties.IncomingEventBuffer.Count >= 3));
                    // The pause after three events gives any stray fourth event from a fragment
                    // time to appear, which the final count check of 0 would catch.
                    Thread.Sleep(300);
                    Assert.Equal(new[] { "first half", "second", "third" },
                        new[] { TLPPProperties.IncomingEventBuffer.GetMessage().EventMessage, TLPPProperties.IncomingEventBuffer.GetMessage().EventMessage, TLPPProperties.IncomingEventBuffer.GetMessage().EventMessage });
                    Assert.Equal(0, TLPPProperties.IncomingEventBuffer.Count);
                }
            }
            finally
            {
                receiver.StopThreadEventReceiverClient = true;
                WaitFor(() => !receiver.isRunningThreadEventReceiverClient);
            }
        }

        // the client sends its last message and closes: the receiver takes it and closes its side at once
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TcpReceiverClosesTheConnectionWhenTheClientCloses(bool tls)
        {
            EventReceiverTCP receiver = StartTcpReceiver(tls);
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    Stream stream = ConnectToTcpReceiver(receiver, client, tls, SslProtocols.Tls);
                    // The line has no line feed, so only the end of the stream can close it.
                    byte[] data = Encoding.UTF8.GetBytes("<13>last line");
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    // Under TLS the close notification goes out before the socket's send side is
                    // shut, so the receiver sees the TLS end first.
                    if (tls)
                        ((SslStream)stream).ShutdownAsync().Wait();
                    client.Client.Shutdown(SocketShutdown.Send);
                    Assert.True(WaitFor(() => TLPPProperties.IncomingEventBuffer.Count == 1));
                    Assert.Equal("last line", TLPPProperties.IncomingEventBuffer.GetMessage().EventMessage);
                    // what the receiver still sends (its TLS close) up to its end of the stream
                    int received = 1;
                    // received starts at 1 to enter the loop; each poll waits up to 10 s
                    // (10,000,000 µs), and Receive returns 0 once the receiver shuts its side. A
                    // timed-out poll ends the loop with received still positive, failing the
                    // check.
                    while (received > 0 && client.Client.Poll(10000000, SelectMode.SelectRead))
                        received = client.Client.Receive(new byte[64]);
                    Assert.Equal(0, received);
                }
            }
            finally
            {
                receiver.StopThreadEventReceiverClient = true;
                WaitFor(() => !receiver.isRunningThreadEventReceiverClient);
            }
        }

        // a TM that greets, takes the AUTH request and closes the connection without an answer: the config session ends
        [Fact]
        public void ConfigSessionEndsWhenTheTmClosesWithoutAnsweringAuth()
        {
            TcpListener tm = new TcpListener(IPAddress.Loopback, 0);
            tm.Start();
            TLPPProperties.TMDestinationIP = IPAddress.Loopback;
            TLPPProperties.TMConfigPort = ((IPEndPoint)tm.LocalEndpoint).Port;
            TLPPProperties.TLPPCommunicationPassword = "DalleTraTLPP";
            ConfigNetworkClient configClient = new ConfigNetworkClient();
            // startConfigNetworkClientMain is private, so it runs through reflection on its own
            // thread; IsBackground keeps a hung session from holding the test process open.
            Thread session = new Thread(() => typeof(ConfigNetworkClient).GetMethod("startConfigNetworkClientMain", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(configClient, null));
            session.IsBackground = true;
            session.Start();
            try
            {
                using (TcpClient connection = tm.AcceptTcpClient())
                {
                    Version v = typeof(TLPP).Assembly.GetName().Version;
                    // The greeting is CONN: followed by major.minor of the TLPP assembly version.
                    byte[] conn = Encoding.ASCII.GetBytes("CONN:" + v.Major + "." + v.Minor);
                    connection.GetStream().Write(conn, 0, conn.Length);
                    // One read takes the AUTH request; leaving the using block then closes the
                    // connection without an answer.
                    connection.GetStream().Read(new byte[4096], 0, 4096);
                }
                Assert.True(session.Join(45000));
                Assert.False((bool)typeof(ConfigNetworkClient).GetField("jobExecutingConfigClientLoop", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configClient));
            }
            finally
            {
                tm.Stop();
            }
        }

        // the service stops while the main thread waits for its first configuration (no TM): one run down to level 0
        [Fact]
        public void StopWhileGoingUpRunsTheLevelsDownOnceToZero()
        {
            // Nothing listens on this free port, so no configuration arrives and the service waits
            // at run level 2.
            TLPPProperties.TMDestinationIP = IPAddress.Loopback;
            TLPPProperties.TMConfigPort = FreePort();
            TLPPProperties.DebugLevelToEventLog = TLPPProperties.DebugLevelToDatabase = 0;
            TLPP service = new TLPP();
            new Thread(() => typeof(TLPP).GetMethod("workingThreadLoop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null)).Start();
            Assert.True(WaitFor(() => TLPP.currentRunLevel == 2, 30));
            typeof(TLPP).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            // The wait accepts any level at or below 0; the check three seconds later needs
            // exactly 0, so a level going below 0 or rising again fails it.
            Assert.True(WaitFor(() => TLPP.currentRunLevel <= 0, 30));
            Thread.Sleep(3000);
            Assert.Equal(0, TLPP.currentRunLevel);
        }

        [Fact]
        public void EventRescueWritesTheOutgoingBufferToFileAndReadsItBack()
        {
            // The rescue file lies under the system folder's LogFiles directory; any old file is
            // deleted so the line count covers only these three events.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar + "LogFiles";
            string file = folder + Path.DirectorySeparatorChar + "TLPPRescuedEvents.txt";
            Directory.CreateDirectory(folder);
            File.Delete(file);
            // currentRunLevel is static and set to 5 below, so its value is kept for the finally
            // block.
            short runLevel = TLPP.currentRunLevel;
            for (int i = 0; i < 3; i++)
                TLPPProperties.OutgoingEventBuffer.AddMessage(DateTime.UtcNow, 1, 5, 0, "host", "", "", "", "", "rescued " + i, "", "", "", "", "", "", 0, 0, 0, 0, 0, 1, DateTime.UtcNow, "", "", 0);

            // TM away: rescue mode writes the buffer to the rescue file
            TLPPProperties.eventRescueMode = true;
            TLPPProperties.lostDataConnectionToTM = true;
            EventRescue rescue = new EventRescue();
            new Thread(rescue.startThreadEventRescueLoop).Start();
            // An empty outgoing buffer shows the loop wrote the events out; it is stopped and
            // awaited before the file is read.
            Assert.True(WaitFor(() => TLPPProperties.OutgoingEventBuffer.Count == 0));
            rescue.StopThreadEventRescueLoop = true;
            Assert.True(WaitFor(() => !rescue.isRunningThreadEventRescue));
            Assert.Equal(3, File.ReadAllLines(file).Length);

            // TM back and run level 5: the file goes back into the outgoing buffer and is deleted
            TLPPProperties.lostDataConnectionToTM = false;
            // With the connection back and run level 5, a new loop reads the file into the
            // outgoing buffer, deletes it and leaves rescue mode.
            TLPP.currentRunLevel = 5;
            try
            {
                rescue = new EventRescue();
                new Thread(rescue.startThreadEventRescueLoop).Start();
                Assert.True(WaitFor(() => !File.Exists(file)));
                rescue.StopThreadEventRescueLoop = true;
            }
            finally
            {
                TLPP.currentRunLevel = runLevel;
            }
            Assert.False(TLPPProperties.eventRescueMode);
            Assert.Equal(3, TLPPProperties.OutgoingEventBuffer.Count);
            // Reading rescued 0 first shows the file keeps the events' order.
            Assert.Equal("rescued 0", TLPPProperties.OutgoingEventBuffer.GetMessage().EventMessage);
            WaitFor(() => !rescue.isRunningThreadEventRescue);
        }
    }
}
