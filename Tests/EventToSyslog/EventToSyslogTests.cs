/*
 * Checks EventToSyslog's control application (CA) and service (SV) together. Settings that CA
 * saves are read by SV, a timer tick notices changed settings, and SV's threads forward event log
 * entries over UDP and then TCP. SV's collector and formatter and CA's message queue are also
 * checked on their own. Each test gets a fresh temporary registry key, set as RegKey of both
 * parts, and a fresh event log with the source logName + "Src"; Dispose removes both. SV's state
 * lives in static AppProperties, so values from one test stay until another test reloads or sets
 * them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using CA = EventToSyslogControlApplication;
using SV = EventToSyslogService;

namespace Tests.EventToSyslog
{
    // 002 and 003 share static settings: all their tests live in this one class (run one after another).
    // The registry key of both parts is a temporary key below HKCU, the event log a log of its own.
    public class EventToSyslogTests : IDisposable
    {
        private readonly string testKey = @"DalleTraTests\EventToSyslog" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Eight hex characters of a GUID keep the log name short and still unique per test.
        /// </summary>
        private readonly string logName = "Evt" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public EventToSyslogTests()
        {
            RegistryKey root = Registry.CurrentUser.CreateSubKey(testKey);
            root.CreateSubKey("SOFTWARE").Close();
            CA.RegistryOperation.RegKey = root;
            SV.RegistryOperation.RegKey = root;
            // Mono reads MONO_EVENTLOG_TYPE and keeps the event log as files in this temporary
            // directory.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "DalleTraTests-eventlog"));
            // Every test writes through this source, and the syslog output is expected to carry
            // its name as the app name.
            EventLog.CreateEventSource(logName + "Src", logName);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(testKey);
            EventLog.Delete(logName);
        }

        private static void timerEvent()
        {
            // Calls the private TimerEvent handler by reflection with a null sender and null
            // arguments, so a test can run one tick at once.
            typeof(SV.OneMinuteTimer).GetMethod("TimerEvent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new SV.OneMinuteTimer(), new object[] { null, null });
        }

        [Fact]
        public void SettingsSavedByControlApplicationAreReadByService()
        {
            // Loading first fills EventLogs, which the test expects to contain its own log, so i
            // points at that log.
            CA.Form1.loadSettings();
            int i = Array.IndexOf(CA.AppProperties.EventLogs, logName);
            CA.AppProperties.SyslogProtocol = 2;
            CA.AppProperties.SyslogPort = 1514;
            CA.AppProperties.SyslogRFC5424 = false;
            CA.AppProperties.RFC5424OptionTimestampMS = true;
            CA.AppProperties.defaultFacility = 16;
            CA.AppProperties.defaultWarningActive = false;
            CA.AppProperties.defaultErrorSeverity = 2;
            CA.AppProperties.EventLogsActive[i] = true;
            CA.Form1.saveSettings();
            DateTime firstChange = CA.AppProperties.DateTimeLastChange;

            // A new service instance reads the registry key that CA has just written.
            Assert.True(new SV.EventToSyslogService().readProperiesFromRegistry());
            Assert.Equal("127.0.0.1", SV.AppProperties.SyslogReceiver);
            Assert.Equal(new object[] { 2, 1514, false, true, 16, false, 2, logName, true },
                new object[] { SV.AppProperties.SyslogProtocol, SV.AppProperties.SyslogPort, SV.AppProperties.SyslogRFC5424, SV.AppProperties.RFC5424OptionTimestampMS,
                    SV.AppProperties.defaultFacility, SV.AppProperties.defaultWarningActive, SV.AppProperties.defaultErrorSeverity, SV.AppProperties.EventLogs[i], SV.AppProperties.EventLogsActive[i] });
            // Compared as text down to the millisecond, so only date, time and milliseconds must
            // survive the registry round trip.
            Assert.Equal(firstChange.ToString("yyyy-MM-dd HH:mm:ss.fff"), SV.AppProperties.DateTimeLastChange.ToString("yyyy-MM-dd HH:mm:ss.fff"));

            // a second save gives a newer DateTimeLastChange
            Thread.Sleep(20);
            // The 20 ms pause before this save keeps its timestamp from equalling firstChange.
            CA.Form1.saveSettings();
            CA.Form1.loadSettings();
            Assert.True(CA.AppProperties.DateTimeLastChange > firstChange);
        }

        [Fact]
        public void ChangedDateTimeLastChangeRequestsRestart()
        {
            CA.Form1.loadSettings();
            CA.Form1.saveSettings();
            new SV.EventToSyslogService().readProperiesFromRegistry();
            // Cleared by hand, so the first tick shows that an unchanged timestamp requests no
            // restart.
            SV.AppProperties.initiateRestart = false;
            timerEvent();
            Assert.False(SV.AppProperties.initiateRestart);

            Thread.Sleep(20);
            // After the pause this save stores a newer DateTimeLastChange than the one the service
            // read, and the next tick must notice it.
            CA.Form1.saveSettings();
            timerEvent();
            Assert.True(SV.AppProperties.initiateRestart);
        }

        [Fact]
        public void EntriesReachUdpReceiverIn5424AndAfterRestartTcpReceiverIn3164()
        {
            // Port 0 lets the system choose a free port. The 15 s timeout makes a missing message
            // fail the test instead of hanging it.
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Client.ReceiveTimeout = 15000;
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();

            CA.Form1.loadSettings();
            CA.AppProperties.SyslogPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            CA.AppProperties.defaultFacility = 16;
            CA.AppProperties.EventLogsActive[Array.IndexOf(CA.AppProperties.EventLogs, logName)] = true;
            CA.Form1.saveSettings();

            SV.EventToSyslogService service = new SV.EventToSyslogService();
            service.startingEventToSyslogThreads();
            try
            {
                // Gives the threads time to start watching the log before the first entry is
                // written.
                Thread.Sleep(3000);
                EventLog.WriteEntry(logName + "Src", "first entry", EventLogEntryType.Warning);
                IPEndPoint from = null;
                string received = Encoding.ASCII.GetString(udp.Receive(ref from));
                // Under the syslog rule, PRI 132 is facility 16 times 8 plus severity 4 for a
                // warning; the 1 after it marks the RFC 5424 format.
                Assert.StartsWith("<132>1 ", received);
                // After the app name come - in the procid place, 0 in the msgid place (the event
                // ID that WriteEntry records when none is given), - for structured data, and then
                // the text.
                Assert.EndsWith(" " + logName + "Src - 0 - first entry", received);

                // TCP, RFC 3164 and warnings off: saved by 002, the timer requests the restart
                CA.AppProperties.SyslogProtocol = 1;
                CA.AppProperties.SyslogPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
                CA.AppProperties.SyslogRFC5424 = false;
                CA.AppProperties.defaultWarningActive = false;
                CA.Form1.saveSettings();
                timerEvent();
                // Waits up to 100 times 100 ms, until initiateRestart is cleared again and SV's
                // SyslogProtocol reads 1, which shows the restarted service took the new settings.
                for (int i = 0; i < 100 && (SV.AppProperties.initiateRestart || SV.AppProperties.SyslogProtocol != 1); i++)
                    Thread.Sleep(100);
                Thread.Sleep(3000);
                // Warnings are now inactive, so this entry must not be sent. ReadLine below takes
                // the first line that arrives and expects it to be the error.
                EventLog.WriteEntry(logName + "Src", "not sent", EventLogEntryType.Warning);
                EventLog.WriteEntry(logName + "Src", "second entry", EventLogEntryType.Error);
                // Poll counts in microseconds, so 15000000 waits up to 15 s for the service to
                // connect.
                Assert.True(tcp.Server.Poll(15000000, SelectMode.SelectRead));
                TcpClient client = tcp.AcceptTcpClient();
                client.ReceiveTimeout = 15000;
                received = new StreamReader(client.GetStream(), Encoding.ASCII).ReadLine();
                // PRI 131 is 16 times 8 plus severity 3 for an error. RFC 3164 gives the month
                // abbreviation, the day padded with a space, the time, the host, and the app name
                // followed by a colon.
                Assert.Matches(@"^<131>[A-Z][a-z]{2} [ 1-3]\d \d\d:\d\d:\d\d \S+ " + logName + "Src: second entry$", received);
                client.Close();
            }
            finally
            {
                service.stoppingEventToSyslogThreads();
                udp.Close();
                tcp.Stop();
            }
        }

        [Fact]
        public void CollectorUsesSeverityOfEntryTypeAndSkipsInactiveTypes()
        {
            // These settings go straight into SV's static AppProperties; no registry is read.
            SV.AppProperties.defaultFacility = 3;
            SV.AppProperties.defaultInfoActive = true;
            SV.AppProperties.defaultInfoSeverity = 6;
            SV.AppProperties.defaultWarningActive = true;
            SV.AppProperties.defaultWarningSeverity = 4;
            SV.AppProperties.defaultErrorActive = true;
            SV.AppProperties.defaultErrorSeverity = 2;
            SV.AppProperties.defaultAuditSuccActive = false;
            SV.AppProperties.defaultAuditFailActive = true;
            SV.AppProperties.defaultAuditFailSeverity = 1;
            foreach (EventLogEntryType type in new[] { EventLogEntryType.Information, EventLogEntryType.Warning, EventLogEntryType.Error, EventLogEntryType.SuccessAudit, EventLogEntryType.FailureAudit })
                EventLog.WriteEntry(logName + "Src", type.ToString(), type);

            // Cleared first because the static EventBuffer can still hold messages from earlier
            // tests.
            SV.AppProperties.EventBuffer.ClearMessages();
            // Feeds the entries to collectEntry one by one, without the service threads. The log
            // is new to this test, so it holds only the five entries above.
            foreach (EventLogEntry entry in new EventLog(logName).Entries)
                SV.EventThreadCollector.collectEntry(entry);

            var messages = SV.AppProperties.EventBuffer.Cast<SV.DefinitionEventRFC5424.EventRFC5424Object>().ToList();
            SV.AppProperties.EventBuffer.ClearMessages();
            // SuccessAudit is inactive and must be missing; every other type carries the severity
            // set for it, for example Warning with 4.
            Assert.Equal(new[] { "Information6", "Warning4", "Error2", "FailureAudit1" }, messages.Select(m => m.EventMessage + m.EventLevel));
            Assert.All(messages, m => Assert.Equal(3, m.EventFacility));
        }

        [Fact]
        public void MessagesFollowRfc5424OptionsOrRfc3164()
        {
            DateTime time = new DateTime(2026, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc);
            // The hostname holds a space, and the text holds a CRLF and a non-ASCII letter, so
            // each format's replacements show in the output.
            var m = new SV.DefinitionEventRFC5424.EventRFC5424Object(time, 1, 3, 1, "host one", "app", "", "7", "", "line1\r\nline2 ä", "", "", "", "", "", "");
            DateTime local = time.ToLocalTime();

            SV.AppProperties.SyslogRFC5424 = true;
            SV.AppProperties.RFC5424OptionInUTC = true;
            SV.AppProperties.RFC5424OptionTimestampMS = true;
            SV.AppProperties.RFC5424OptionUnicode = true;
            // PRI 11 is 1 times 8 plus 3. The UTC time with milliseconds ends in Z, the space in
            // the hostname becomes _, CRLF becomes one space, and the Unicode option puts a BOM
            // before the text.
            Assert.Equal("<11>1 2026-01-02T03:04:05.678Z host_one app - 7 - \uFEFFline1 line2 ä", SV.SyslogSender.formatMessage(m));

            SV.AppProperties.RFC5424OptionInUTC = false;
            SV.AppProperties.RFC5424OptionTimestampMS = false;
            SV.AppProperties.RFC5424OptionUnicode = false;
            // Without these options the time is local with its offset and without milliseconds,
            // and no BOM is written.
            Assert.Equal("<11>1 " + local.ToString("yyyy-MM-ddTHH:mm:sszzz") + " host_one app - 7 - line1 line2 ä", SV.SyslogSender.formatMessage(m));

            SV.AppProperties.SyslogRFC5424 = false;
            // RFC 3164 pads the day to two places with a space, drops the offset and the msgid,
            // and ends the app name with a colon.
            Assert.Equal("<11>Jan  2 " + local.ToString("HH:mm:ss") + " host_one app: line1 line2 ä", SV.SyslogSender.formatMessage(m));
        }

        [Fact]
        public void ControlApplicationQueueBlocksUntilMessagesAreThere()
        {
            var list = new CA.DefinitionEventRFC5424.EventRFC5424List();
            Func<string, CA.DefinitionEventRFC5424.EventRFC5424Object> entry = text => new CA.DefinitionEventRFC5424.EventRFC5424Object(DateTime.UtcNow, 1, 3, 1, "h", "app", "", "", "", text, "", "", "", "", "", "");
            Exception error = null;
            CA.DefinitionEventRFC5424.EventRFC5424Object got = null;

            // a waiting consumer is woken, but another consumer takes the message before it runs
            Thread consumer = new Thread(() => { try { got = list.GetMessage(); } catch (Exception e) { error = e; } });
            consumer.Start();
            // Spins until the consumer is blocked inside GetMessage, so the next add reaches a
            // waiting thread.
            while ((consumer.ThreadState & System.Threading.ThreadState.WaitSleepJoin) == 0)
                Thread.Sleep(10);
            // Holding SyncRoot across the add and the take means the woken consumer can only run
            // once the list is empty again.
            lock (list.SyncRoot)
            {
                list.AddMessage(entry("first"));
                list.GetMessage();
            }
            // Gives the consumer time to wake, find nothing and wait again; a throw at that point
            // would be stored in error.
            Thread.Sleep(200);
            list.AddMessage(entry("second"));
            Assert.True(consumer.Join(5000));
            Assert.Null(error);
            Assert.Equal("second", got.EventMessage);

            // removing two of one message waits for the second
            list.AddMessage(entry("third"));
            Thread remover = new Thread(() => { try { list.RemoveMessages(2); } catch (Exception e) { error = e; } });
            remover.Start();
            // The remover is still running after 500 ms, which shows RemoveMessages waits while
            // only one message is present.
            Assert.False(remover.Join(500));
            list.AddMessage(entry("fourth"));
            Assert.True(remover.Join(5000));
            Assert.Null(error);
            Assert.Equal(0, list.Count);
        }
    }
}
