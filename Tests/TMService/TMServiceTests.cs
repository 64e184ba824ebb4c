/*
 * Runs the TM service in process against a database created by DBMaintenance's scripts. A
 * TLPPClient plays the TLPP side of the config and data protocols over loopback TCP. RunningTM is
 * the class fixture: it creates the database, moves the TM's ports to free ones, starts the
 * working loop until run level 9, and stops it on Dispose. The tests share its static state,
 * including function code 17 with one host and one TLPP, events stored only in odd minutes, and
 * the buffers. Because of this, tests restore the rows and properties they change in finally
 * blocks. Many private members are reached by reflection through Call and GetField.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Messages;
using Microsoft.Win32;
using TMService;
using Xunit;

namespace Tests
{
    // the stand-in with MegaLog created by DBMaintenance's scripts, and the TM run as its service runs it
    // (workingThreadLoop up to run level 9), its listeners on free loopback ports
    public class RunningTM : SqlServerFixture, IDisposable
    {
        public readonly TM Tm = new TM();
        /// <summary>
        /// The Mono event log is pointed at this unique folder, and EventLogText reads back what
        /// the TM logged there.
        /// </summary>
        public readonly string EventLogDir = Path.Combine(Path.GetTempPath(), "dalletra-tm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each port comes from FreePort. It is written into TMConfig before Start so the TM's
        /// listeners and the SMTP client use these ports.
        /// </summary>
        public int ConfigPort = FreePort(), EventPort = FreePort(), RTVPort = FreePort(), SmtpPort = FreePort();
        // CallingHomeIP: the licence messages go to UDP port 514 of this loopback address
        public readonly UdpClient CallingHome = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.77"), 514));

        public RunningTM()
        {
            // With MONO_EVENTLOG_TYPE set to local plus a folder, Mono's EventLog writes entries
            // as files under that folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
            DBMaintenance.AppProperties.ConnectionString = ConnectionString("MegaLog");
            string scripts = Path.Combine(Path.GetDirectoryName(typeof(DBMaintenance.SQLConnect).Assembly.Location), "scripts", "MSSQL");
            try
            {
                // createDalleTraDB returning false becomes an exception, so the fixture and every
                // test in the class fail instead of running without a database.
                if (!DBMaintenance.SQLConnect.createDalleTraDB())
                    throw new InvalidOperationException("MegaLog not created");
            }
            finally
            {
                // executeSQLScripts renames every script it ran to *.sql-bak
                foreach (string bak in Directory.GetFiles(scripts, "*.sql-bak"))
                    File.Move(bak, bak.Substring(0, bak.Length - "-bak".Length));
            }
            Sql("UPDATE TMConfig SET TMConfigPort = " + ConfigPort + ", TMEventPort = " + EventPort + ", TMRTVConfigPort = " + RTVPort +
                ", TMSMTPServerAdr = '127.0.0.1', TMSMTPServerPort = " + SmtpPort);
            // Hash, encryption and compression are turned on for TLPP 1, which TLPPClient.Event
            // copies by hashing, gzipping and encrypting each event.
            Sql("UPDATE TLPPs SET TLPPTransmitHashOn = 'true', TLPPTransmitEncrytionOn = 'true', TLPPTransmitCompressOn = 'true' WHERE TLPPID = 1");
            AppProperties.ConnectionString = ConnectionString("MegaLog");
            AppProperties.CallingHomeIP = "127.0.0.77";
            Start();
        }

        /// <summary>
        /// Lets the OS pick a free loopback port by binding port 0, reads it back and releases it,
        /// so the caller gets a number that was free a moment ago.
        /// </summary>
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // what TM.OnStart does once the config file is read
        public void Start()
        {
            AppProperties.DebugLevelToEventLog = (short)Logging.SyslogSeverityTypes.Info;
            AppProperties.DebugLevelToDatabase = (short)Logging.SyslogSeverityTypes.Error;
            // The private stop-request flag is reset, so Start also works after Stop has set it.
            typeof(TM).GetField("TMServiceStopRequest", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Tm, false);
            // workingThreadLoop is private, so it is bound as a ThreadStart delegate on Tm by
            // name.
            new Thread((ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), Tm, "workingThreadLoop")).Start();
            // Polls for up to 90 seconds. On failure the message names the run level that was
            // reached.
            if (!Wait(() => TM.currentRunLevel == 9, 90))
                throw new InvalidOperationException("TM not at run level 9 but " + TM.currentRunLevel);
        }

        // what TM.OnStop does
        public void Stop()
        {
            Call(Tm, "stoppingTMThreads");
        }

        /// <summary>
        /// A Type target means a static method, invoked with a null instance. Any other target uses
        /// its runtime type and instance. Public, private, instance and static methods are all
        /// searched.
        /// </summary>
        public static object Call(object target, string method, params object[] args)
        {
            Type t = target as Type ?? target.GetType();
            return t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Invoke(target is Type ? null : target, args);
        }

        /// <summary>
        /// Checks every 100 ms, so seconds * 10 tries plus one final check. Wait(f, 5) checks 51
        /// times over about 5 seconds.
        /// </summary>
        public static bool Wait(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there is none, for example after
        /// an UPDATE.
        /// </summary>
        public object Sql(string sql)
        {
            using (SqlConnection c = new SqlConnection(ConnectionString("MegaLog")))
            {
                c.Open();
                return new SqlCommand(sql, c).ExecuteScalar();
            }
        }

        public int Count(string table, string where)
        {
            return Convert.ToInt32(Sql("SELECT COUNT(*) FROM " + table + " WHERE " + where));
        }

        public string EventLogText()
        {
            // Joins every .log file under the event-log folder, at any depth, one after the other.
            return string.Join("\n", Directory.GetFiles(EventLogDir, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        // events are stored only in odd minutes without a licence: wait for one with time left
        public static void OddMinute()
        {
            while (DateTime.Now.Minute % 2 == 0 || DateTime.Now.Second > 40) Thread.Sleep(500);
        }

        /// <summary>
        /// Because RunningTM lists IDisposable again, this new Dispose is what xUnit's IDisposable
        /// call reaches. It stops the TM before it releases the database through the base class.
        /// </summary>
        public new void Dispose()
        {
            Stop();
            CallingHome.Close();
            base.Dispose();
        }
    }

    // a TLPP's side of the config and data sessions, as 006 ConfigNetworkClient and DataNetworkClient speak them
    public class TLPPClient : IDisposable
    {
        readonly TcpClient client;
        readonly NetworkStream stream;
        public readonly string Hello;

        public TLPPClient(int port)
        {
            // the licence allows one TLPP: wait until the TM has closed the session of the one before
            RunningTM.Wait(() => ServerThreadData.connectedTLPPs == 0, 5);
            // The welcome is read at once, so Hello holds the first message the listener sends.
            client = new TcpClient("127.0.0.1", port);
            stream = client.GetStream();
            // A reply that never comes makes Read throw after 10 seconds instead of blocking the
            // test.
            stream.ReadTimeout = 10000;
            Hello = Receive();
        }

        /// <summary>
        /// One Read of up to 64 KB is taken as one whole reply. A closed connection reads 0 bytes
        /// and gives an empty array.
        /// </summary>
        public byte[] ReceiveBytes()
        {
            byte[] b = new byte[65536];
            int n = stream.Read(b, 0, b.Length);
            return b.Take(n).ToArray();
        }

        public string Receive()
        {
            // Trailing NUL bytes are cut off, and a closed connection gives an empty string.
            return Encoding.UTF8.GetString(ReceiveBytes()).TrimEnd('\0');
        }

        public string Send(string text)
        {
            return Send(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Writes the bytes and returns the next reply as text.
        /// </summary>
        public string Send(byte[] data)
        {
            return Encoding.UTF8.GetString(SendRaw(data)).TrimEnd('\0');
        }

        public byte[] SendRaw(byte[] data)
        {
            stream.Write(data, 0, data.Length);
            return ReceiveBytes();
        }

        public static string Auth(string password)
        {
            // The timestamp is DateTime.UtcNow in the current culture's default format.
            return "AUTH:<?xml version=\"1.0\"?><TLPP_Authentication><IPAddress><![CDATA[127.0.0.1]]></IPAddress><TLPPID><![CDATA[1]]></TLPPID><Password><![CDATA["
                + password + "]]></Password><TimeStamp><![CDATA[" + DateTime.UtcNow + "]]></TimeStamp></TLPP_Authentication>";
        }

        // EVNT as DataNetworkClient.SendEventBufferToTM builds it: hash, compress (StringCompressor's format), encrypt
        public static string Event(string host, byte level, string message, string hash, string secret)
        {
            // TLPP 1 and a 30-day expiry go into every event, and most text fields are left empty.
            DefinitionEventMessageList.EventMessageObject m = new DefinitionEventMessageList.EventMessageObject(DateTime.UtcNow, 1, level, 1, host, "app", "", "", "",
                message, "", "", "", "", "", "", 0, 0, 0, 0, 0, 1, DateTime.UtcNow.AddDays(30), "", "", 0);
            // A null hash means the correct MD5 of host, facility, level and message. A given
            // string, such as the fixed one in the hash test, makes the TM see a wrong hash.
            m.EventMessageHash = hash ?? DESEncryption.GetMd5Sum(m.EventHostName + m.EventFacility + m.EventLevel + m.EventMessage);
            byte[] text = Encoding.UTF8.GetBytes(m.ToString());
            MemoryStream ms = new MemoryStream();
            // The gzip stream is closed before ms.ToArray so its last block and footer are
            // written. leaveOpen keeps ms readable.
            using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
                zip.Write(text, 0, text.Length);
            // The payload is the BitConverter bytes of the uncompressed length followed by the
            // gzip bytes, all in Base64. For a 300-byte event that is the 4 length bytes, then the
            // compressed data.
            string compressed = Convert.ToBase64String(BitConverter.GetBytes(text.Length).Concat(ms.ToArray()).ToArray());
            // Encrypting with a secret other than the TM's gives the wrong-key case.
            return "EVNT:" + DESEncryption.EncryptString(compressed, secret);
        }

        public void Dispose()
        {
            client.Close();
        }
    }

    // the TM keeps its state in statics; DBMaintenance's scripts and the event-log folder are shared with 001's tests
    [Collection("DBMaintenance")]
    public class TMServiceTests : IClassFixture<RunningTM>
    {
        /// <summary>
        /// Secret is the TM's shared secret and Password is the TLPP password that the asserts
        /// below expect to be accepted.
        /// </summary>
        const string Secret = "DalleTraSharedSecret", Password = "DalleTraTLPP";
        readonly RunningTM tm;

        public TMServiceTests(RunningTM tm)
        {
            this.tm = tm;
            // Set again for each test class instance, because other tests can point the variable
            // somewhere else.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + tm.EventLogDir);
        }

        [Fact]
        public void StartGoesUpToRunLevel9UnlicensedAndSaysSo()
        {
            Assert.Equal(9, TM.currentRunLevel);
            Assert.Equal("Up", tm.Sql("SELECT TMStatus FROM TMConfig WHERE TMConfigID = 1"));
            Assert.Equal("Up", tm.Sql("SELECT ModuleInfoStatus FROM ModuleInfo WHERE ModuleInfoID = 'TM-" + Environment.MachineName + "'"));
            Assert.Equal(17, tm.Sql("SELECT ModulInfoActiveFunctionCode FROM ModuleInfo WHERE ModuleInfoID = 'TM-" + Environment.MachineName + "'"));
            Assert.Equal(1, tm.Count("QVP6", "QVP6Info LIKE 'System out of License%'"));
            IPEndPoint from = null;
            tm.CallingHome.Client.ReceiveTimeout = 5000;
            // Waits at most 5 seconds for the licence message on the UDP socket bound by the
            // fixture.
            Assert.Equal("<80>System out of license.", Encoding.ASCII.GetString(tm.CallingHome.Receive(ref from)));
            Assert.Equal(new object[] { 1, 1, false, false, false, false },
                new object[] { AppProperties.hostLimitation, AppProperties.TLPPLimitation, AppProperties.enableProcessingEvents, AppProperties.EnableRTV, AppProperties.enableTXTExport, AppProperties.enableExternalProgamsStarts });
        }

        [Fact]
        public void ConfigListenerAuthenticatesAndServesConfigFiltersErrorsAndStatistics()
        {
            tm.Sql("UPDATE TLPPFilterDefinitions SET TLPPFilterDetails1Active = 'true', TLPPFilterDetails1 = 1 WHERE TLPPFilterID = 1");
            // A wrong password gets "WRONG INFORMATION" and ends that session, and the next client
            // opens a new one.
            using (TLPPClient wrong = new TLPPClient(tm.ConfigPort))
                Assert.Equal("WRONG INFORMATION", wrong.Send(TLPPClient.Auth("wrong")));
            using (TLPPClient c = new TLPPClient(tm.ConfigPort))
            {
                Assert.Equal("CONN:1.0", c.Hello);
                string info = c.Send(TLPPClient.Auth(Password));
                Assert.Contains("<TMEventPort><![CDATA[" + tm.EventPort + "]]></TMEventPort><TMSharedSecret><![CDATA[" + Secret + "]]>", info);
                // UPDT with a date older than the last change returns the full TLPP_Information,
                // and a future date gets "NOUP:".
                Assert.StartsWith("<?xml version=\"1.0\"?><TLPP_Information>", c.Send("UPDT:1," + new DateTime(1999, 1, 1)));
                Assert.Equal("NOUP:", c.Send("UPDT:1," + DateTime.UtcNow.AddDays(1)));
                // The FLTR reply is raw BinaryFormatter bytes, not text, so SendRaw is used.
                FilterDetailsObject[] filters = (FilterDetailsObject[])new BinaryFormatter().Deserialize(new MemoryStream(
                    c.SendRaw(Encoding.ASCII.GetBytes("FLTR:1," + DateTime.UtcNow))));
                Assert.Equal("Pass all", filters.Single().FilterDetailsName);
                // EROR fields are separated by tabs: source, UTC time with milliseconds, level and
                // text.
                Assert.Equal("EACK:", c.Send("EROR:TLPP00001\t" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t3\tdisk full on the TLPP"));
                TLPPStaticticsObject stat = new TLPPStaticticsObject { TLPPID = 1, TLPPVersion = new Version(1, 0, 0, 0), TLPPEventsReceivedLastMin = 12, TLPPEventsDroppedLastMin = 2 };
                MemoryStream ms = new MemoryStream();
                new BinaryFormatter().Serialize(ms, stat);
                // The STAT command is the ASCII prefix followed by the binary-serialized
                // statistics object.
                Assert.Equal("SACK:", c.Send(Encoding.ASCII.GetBytes("STAT:").Concat(ms.ToArray()).ToArray()));
            }
            Assert.Equal(1, tm.Count("ModuleErrors", "ModuleErrorText = 'disk full on the TLPP' AND ModuleErrorSource = 'TLPP00001'"));
            Assert.Equal(1, tm.Count("TLPPs", "TLPPID = 1 AND TLPPEventsReceivedLastMin = 12 AND TLPPEventsDroppedLastMin = 2"));
            // Sending errors and statistics also marks TLPP00001 as Up in ModuleInfo.
            Assert.Equal(1, tm.Count("ModuleInfo", "ModuleInfoID = 'TLPP00001' AND ModuleInfoStatus = 'Up'"));
        }

        [Fact]
        public void RequestsBeforeAuthenticationEndTheSessionOnBothPorts()
        {
            using (TLPPClient c = new TLPPClient(tm.ConfigPort))
                Assert.Equal("", c.Send("UPDT:1," + new DateTime(1999, 1, 1)));
            using (TLPPClient c = new TLPPClient(tm.EventPort))
                Assert.Equal("", c.Send(TLPPClient.Event("host-a", 4, "sent before authentication", null, Secret)));
        }

        [Fact]
        public void EachFilterDetailGoesToTheTLPPWithTheAndOfItsOwnSlot()
        {
            // Only slot 2 is active, with its And flag false. The returned filter has to carry
            // slot 2's flag, not slot 1's.
            tm.Sql("UPDATE TLPPFilterDefinitions SET TLPPFilterDetails1Active = 'false', TLPPFilterDetails2Active = 'true', TLPPFilterDetails2 = 1, TLPPFilterDetailsAnd2 = 'false' WHERE TLPPFilterID = 1");
            try
            {
                using (TLPPClient c = new TLPPClient(tm.ConfigPort))
                {
                    c.Send(TLPPClient.Auth(Password));
                    FilterDetailsObject[] filters = (FilterDetailsObject[])new BinaryFormatter().Deserialize(new MemoryStream(
                        c.SendRaw(Encoding.ASCII.GetBytes("FLTR:1," + DateTime.UtcNow))));
                    Assert.Equal("Pass all", filters.Single().FilterDetailsName);
                    Assert.False(filters.Single().FilterDetailsAnd);
                }
            }
            finally
            {
                // Restores the slot 2 defaults so later filter requests see only slot 1.
                tm.Sql("UPDATE TLPPFilterDefinitions SET TLPPFilterDetails2Active = 'false', TLPPFilterDetails2 = 0, TLPPFilterDetailsAnd2 = 'true' WHERE TLPPFilterID = 1");
            }
        }

        [Fact]
        public void AClientGoneBeforeTheWelcomeLeavesBothPortsServing()
        {
            foreach (int port in new[] { tm.ConfigPort, tm.EventPort })
            {
                TcpClient gone = new TcpClient("127.0.0.1", port);
                // A linger time of 0 makes Close reset the connection, so the listener sees the
                // client gone before or while it sends the welcome.
                gone.LingerState = new LingerOption(true, 0);
                gone.Close();
            }
            // the listeners take both first (the data listener counts the TLPP); the new TLPPClient waits until it is counted off
            Thread.Sleep(1000);
            using (TLPPClient c = new TLPPClient(tm.ConfigPort))
                Assert.StartsWith("<?xml version=\"1.0\"?><TLPP_Information>", c.Send(TLPPClient.Auth(Password)));
            using (TLPPClient c = new TLPPClient(tm.EventPort))
                Assert.Equal("AUOK:", c.Send(TLPPClient.Auth(Password)));
        }

        [Fact]
        public void DataListenerStoresEventsAndKeepsTheHostAndTLPPLimits()
        {
            using (TLPPClient wrong = new TLPPClient(tm.EventPort))
                Assert.Equal("DENY:", wrong.Send(TLPPClient.Auth("wrong")));
            // Events are stored only in odd minutes here, so the test waits for one that has at
            // least 20 seconds left.
            RunningTM.OddMinute();
            using (TLPPClient c = new TLPPClient(tm.EventPort))
            {
                Assert.Equal("CONN:", c.Hello);
                Assert.Equal("AUOK:", c.Send(TLPPClient.Auth(Password)));
                // a second TLPP while one is connected: the licence allows one
                using (TcpClient second = new TcpClient("127.0.0.1", tm.EventPort))
                    Assert.Equal(0, second.GetStream().Read(new byte[16], 0, 16));
                foreach (string host in new[] { "host-a", "host-b", "host-c" })
                    Assert.Equal("EVOK:", c.Send(TLPPClient.Event(host, 3, "link down on " + host, null, Secret)));
                Assert.Equal("HBOK:", c.Send("HBEA:"));
                c.Send("ENDC:");
            }
            // host-c is one host more than the function code allows
            Assert.True(RunningTM.Wait(() => tm.Count("Events", "EventMessage LIKE 'link down on%'") == 2, 10));
            Assert.Equal(0, tm.Count("Events", "EventHostName = 'host-c'"));
            // Events whose hash checked out get a non-empty chain hash.
            Assert.Equal(0, tm.Count("Events", "EventMessage LIKE 'link down on%' AND EventMessageChainHash = ''"));
            Assert.Contains("does not allow to use more hosts", tm.EventLogText());
            // After ENDC the TM sets TLPP 1's status to Down.
            Assert.True(RunningTM.Wait(() => tm.Count("TLPPs", "TLPPID = 1 AND TLPPStatus = 'Down'") == 1, 5));
        }

        [Fact]
        public void EventsWithAWrongHashAreStoredWithoutChainHashAndReportedThoseWithAWrongKeyAreDropped()
        {
            RunningTM.OddMinute();
            using (TLPPClient c = new TLPPClient(tm.EventPort))
            {
                Assert.Equal("AUOK:", c.Send(TLPPClient.Auth(Password)));
                // Both events get "EVOK:", so the reply does not show whether the event was
                // stored.
                Assert.Equal("EVOK:", c.Send(TLPPClient.Event("host-a", 4, "tampered on the way", "0123456789ABCDEF0123456789ABCDEF", Secret)));
                Assert.Equal("EVOK:", c.Send(TLPPClient.Event("host-a", 4, "encrypted with another key", null, "another secret")));
                c.Send("ENDC:");
            }
            // An event with a wrong hash is still stored, but with an empty chain hash and a QVP6
            // notice that ends with its message.
            Assert.True(RunningTM.Wait(() => tm.Count("Events", "EventMessage = 'tampered on the way' AND EventMessageChainHash = ''") == 1, 10));
            Assert.Equal(1, tm.Count("QVP6", "QVP6Info LIKE 'Message has invalid hash value!%tampered on the way'"));
            // An event the TM cannot decrypt is acknowledged but never stored.
            Assert.Equal(0, tm.Count("Events", "EventMessage = 'encrypted with another key'"));
        }

        [Fact]
        public void TheTLPPGroupsFilterDropsOrChangesStoredEvents()
        {
            // Filter 7 returns false for level 7. For other levels it runs move(message,
            // hostname), and as the asserts show, the stored message becomes the host name.
            tm.Sql("INSERT INTO FilterDetails (FilterDetailsID, FilterDetailsName, FilterProgCode, FilterLastChange) VALUES (7, 'Group 1', " +
                "'if(level, =, \"7\")\n{\nexit(false)\n}\nmove(message, hostname)\nexit(true)', '2000-01-01 00:00:00')");
            tm.Sql("UPDATE TLPPGroups SET FilterDetails = 7 WHERE TLPPGroupID = 1");
            try
            {
                // what the one-minute timer does when the filters or the groups changed
                FilterThreads.setupFilterObjects();
                ProcessEventsClass.updateEventProcessRelatedTables();
                RunningTM.OddMinute();
                using (TLPPClient c = new TLPPClient(tm.EventPort))
                {
                    Assert.Equal("AUOK:", c.Send(TLPPClient.Auth(Password)));
                    Assert.Equal("EVOK:", c.Send(TLPPClient.Event("host-a", 7, "group filter: debug", null, Secret)));
                    Assert.Equal("EVOK:", c.Send(TLPPClient.Event("host-b", 5, "group filter: notice", null, Secret)));
                    c.Send("ENDC:");
                }
                // The notice event from host-b is stored with message 'host-b' and level 5, and
                // the debug event is not stored at all.
                Assert.True(RunningTM.Wait(() => tm.Count("Events", "EventHostName = 'host-b' AND EventMessage = 'host-b' AND EventLevel = 5") == 1, 10));
                Assert.Equal(0, tm.Count("Events", "EventMessage LIKE 'group filter:%'"));
            }
            finally
            {
                // Group 1 is set back to filter 1 and the tables are reloaded, so later tests
                // store events unchanged.
                tm.Sql("UPDATE TLPPGroups SET FilterDetails = 1 WHERE TLPPGroupID = 1");
                ProcessEventsClass.updateEventProcessRelatedTables();
            }
        }

        [Fact]
        public void ActionsMailQVP6AndSyslogButNoProgramWithoutLicence()
        {
            // Python's aiosmtpd debugging handler prints each mail it gets to standard output,
            // which is collected in mail under a lock.
            Process smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + tm.SmtpPort + " -c aiosmtpd.handlers.Debugging")
                { UseShellExecute = false, RedirectStandardOutput = true });
            StringBuilder mail = new StringBuilder();
            smtp.OutputDataReceived += (o, e) => { lock (mail) mail.AppendLine(e.Data); };
            smtp.BeginOutputReadLine();
            // the mail is lost when the TM sends it before the SMTP server listens
            Assert.True(RunningTM.Wait(() => { try { new TcpClient("127.0.0.1", tm.SmtpPort).Close(); return true; } catch (SocketException) { return false; } }, 20));
            string marker = Path.Combine(Path.GetTempPath(), "dalletra-action-" + Guid.NewGuid().ToString("N"));
            // The using statement covers the try and finally below, so the syslog socket stays
            // bound until the end.
            using (UdpClient syslog = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.78"), 514)))
            try
            {
                // Filter 8 passes levels 2 and below, so only the power-supply event triggers the
                // action.
                tm.Sql("INSERT INTO FilterDetails (FilterDetailsID, FilterDetailsName, FilterProgCode, FilterLastChange) VALUES (8, 'Critical', " +
                    "'if(level, <=, \"2\")\n{\nexit(true)\n}\nexit(false)', '2000-01-01 00:00:00')");
                // One action with mail, an external program that would create the marker file,
                // QVP6 sound 3, QVP6 text and syslog to 127.0.0.78.
                tm.Sql("INSERT INTO Actions (ActionName, ActionActive, ActionSentEMailToUserActive, ActionSentEMailToUser, ActionStartProgamActive, ActionStartProgam, " +
                    "ActionPlaySoundOverQVP6Active, ActionPlaySoundOverQVP6, ActionShowTextInQVP6Active, ActionShowTextInQVP6, ActionSentSyslogMessageToActive, ActionSentSyslogMessage) " +
                    "VALUES ('Page ops', 'true', 'true', 'ops@localhost', 'true', '/usr/bin/touch " + marker + "', 'true', 3, 'true', 'Critical event:', 'true', '127.0.0.78')");
                // The action filter matches by source TLPP 1 through filter 8 and triggers the
                // action just inserted.
                tm.Sql("INSERT INTO ActionFilterDefinitions (ActionFilterName, ActionFilterBySourceTLPPGroupActive, ActionFilterBySourceTLPPsActive, ActionFilterBySourceTLPPs, " +
                    "ActionFilterDetails1Active, ActionFilterDetails1, ActionFilterDetailsAnd1, ActionFilterDetails2Active, ActionFilterDetails3Active, ActionFilterDetails4Active, " +
                    "ActionTriggeredActionActive, ActionTriggeredAction) VALUES ('Critical to ops', 'false', 'true', 1, 'true', 8, 'true', 'false', 'false', 'false', 'true', " +
                    "(SELECT MAX(ActionID) FROM Actions))");
                // Filters are loaded before the action tables, because the action filter refers to
                // filter 8.
                FilterThreads.setupFilterObjects();
                TMService.Action.updateActionRelatedTables();
                using (TLPPClient c = new TLPPClient(tm.EventPort))
                {
                    Assert.Equal("AUOK:", c.Send(TLPPClient.Auth(Password)));
                    Assert.Equal("EVOK:", c.Send(TLPPClient.Event("host-a", 6, "action: only info", null, Secret)));
                    Assert.Equal("EVOK:", c.Send(TLPPClient.Event("host-a", 2, "action: power supply failed", null, Secret)));
                    c.Send("ENDC:");
                }
                IPEndPoint from = null;
                syslog.Client.ReceiveTimeout = 10000;
                // PRI 10 is facility 1, user, times 8 plus severity 2, critical, which matches the
                // "User, Critical" text in QVP6.
                Assert.Matches("^<10>MegaLog TM: .*\\(UTC\\), host-a, action: power supply failed$", Encoding.ASCII.GetString(syslog.Receive(ref from)));
                Assert.Equal(1, tm.Count("QVP6", "QVP6Sound = 3 AND QVP6Info LIKE 'Play Action Sound%host-a, action: power supply failed'"));
                Assert.Equal(1, tm.Count("QVP6", "QVP6Info = 'Critical event: Original Msg: User, Critical, host-a, action: power supply failed'"));
                // The licence refuses the external program, and the missing marker file shows that
                // touch never ran.
                Assert.True(tm.Count("QVP6", "QVP6Info = 'Your MegaLog licence does not allow to start external programs.'") >= 1);
                Assert.False(File.Exists(marker));
                Assert.True(RunningTM.Wait(() => { lock (mail) return mail.ToString().Contains("Message: action: power supply failed"); }, 10));
                Assert.Contains("To: ops@localhost", mail.ToString());
                Assert.Contains("From: " + tm.Sql("SELECT TMSMTPSenderAdr FROM TMConfig WHERE TMConfigID = 1"), mail.ToString());
                Assert.DoesNotContain("only info", mail.ToString());
            }
            finally
            {
                // Every action filter definition is deleted and the tables are reloaded, so later
                // events trigger no action. The server is stopped last.
                tm.Sql("DELETE FROM ActionFilterDefinitions");
                TMService.Action.updateActionRelatedTables();
                smtp.Kill();
            }
        }

        [Fact]
        public void MailWithAnSMTPUserNameSendsNoPasswordOverAPlainConnection()
        {
            // an SMTP server that offers AUTH without STARTTLS and prints what it is given
            string script = Path.Combine(Path.GetTempPath(), "dalletra-smtp-" + Guid.NewGuid().ToString("N") + ".py");
            // The script's handler accepts every mail and logs in every AUTH, printing the login
            // and password. It prints ready once the controller is listening and exits after 60
            // seconds.
            File.WriteAllText(script, "import sys, time\nfrom aiosmtpd.controller import Controller\nfrom aiosmtpd.smtp import AuthResult\n" +
                "class H:\n    async def handle_DATA(self, server, session, envelope): return '250 OK'\n" +
                "def auth(server, session, envelope, mechanism, data):\n    print('AUTH', data.login, data.password, flush=True)\n    return AuthResult(success=True)\n" +
                "Controller(H(), hostname='127.0.0.1', port=int(sys.argv[1]), authenticator=auth, auth_require_tls=False).start()\nprint('ready', flush=True)\ntime.sleep(60)\n");
            Process smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-u " + script + " " + tm.SmtpPort) { UseShellExecute = false, RedirectStandardOutput = true });
            StringBuilder output = new StringBuilder();
            smtp.OutputDataReceived += (o, e) => { lock (output) output.AppendLine(e.Data); };
            smtp.BeginOutputReadLine();
            // The TM's SMTP login is saved here and restored in finally.
            string user = AppProperties.SMTPAuthUsername, password = AppProperties.SMTPAuthPasswort;
            try
            {
                Assert.True(RunningTM.Wait(() => { lock (output) return output.ToString().Contains("ready"); }, 20));
                AppProperties.SMTPAuthUsername = "alice";
                AppProperties.SMTPAuthPasswort = "alice's password";
                ActionExecute.actionSentEMailToUser("Page ops", "Critical to ops", "User", "Critical", "host-a", "mail with a user name", "ops@localhost");
                // The wait result is not checked. It only gives an AUTH exchange up to 2 seconds
                // to show in the output before the assert.
                RunningTM.Wait(() => { lock (output) return output.ToString().Contains("AUTH"); }, 2);
                lock (output) Assert.DoesNotContain("alice's password", output.ToString());
            }
            finally
            {
                AppProperties.SMTPAuthUsername = user;
                AppProperties.SMTPAuthPasswort = password;
                smtp.Kill();
                File.Delete(script);
            }
        }

        [Fact]
        public void RTVIsRefusedWithoutLicenceBit512()
        {
            Assert.Equal(9, TM.currentRunLevel);
            Assert.Contains("Your MegaLog licence does not allow to start RTV.", tm.EventLogText());
            // No listener was opened on the RTV port, so connecting is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", tm.RTVPort));
        }

        [Fact]
        public void OneMinuteTimerWritesHostsAndStatisticsAndTheRTVPassword()
        {
            using (TLPPClient c = new TLPPClient(tm.EventPort))
            {
                Assert.Equal("AUOK:", c.Send(TLPPClient.Auth(Password)));
                Assert.Equal("EVOK:", c.Send(TLPPClient.Event("host-a", 4, "for the statistics", null, Secret)));
                c.Send("ENDC:");
            }
            // Gets the TM's own one-minute timer object through its private field.
            object timer = typeof(TM).GetField("objectOneMinuteTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tm.Tm);
            // what the timer runs every minute, and of it what runs at minute 0 and at minutes 5, 20, 35, 50
            RunningTM.Call(timer, "TimerEventReceiverProcedure", null, null);
            RunningTM.Call(timer, "writeEventStatisticsByHours");
            // The RTV session password written to TMConfig has 16 characters.
            Assert.True(Common.UpdateTMConfigTMRTVConfigSessionPW());
            Assert.Equal(1, tm.Count("Hosts", "HostName = 'host-a' AND TotalSinceMidnight >= 1 AND WanringSinceMidnight >= 1"));
            Assert.True(tm.Count("EventStatisticsByMin", "EventsWarning >= 1") >= 1);
            Assert.True(tm.Count("EventStatisticsByHour", "EventsWarning >= 1") >= 1);
            Assert.Equal(16, ((string)tm.Sql("SELECT TMRTVConfigSessionPW FROM TMConfig WHERE TMConfigID = 1")).Length);
        }

        [Fact]
        public void DatabaseJobsGiveTheirConnectionsBack()
        {
            object timer = typeof(TM).GetField("objectOneMinuteTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tm.Tm);
            string connectionString = AppProperties.ConnectionString;
            // a pool of two connections: a job that keeps its connection open makes the third call wait for one in vain
            AppProperties.ConnectionString = connectionString + "Pooling=true;Max Pool Size=2;Connect Timeout=3;";
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    Logging.logToDatabase(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.Common, "pool test " + i);
                    Logging.logTLPPErrorsToDatabase(new TLPPService.DefinitionErrorMessageList.ErrorMessageObject("TLPP00001", DateTime.UtcNow, 3, "pool test TLPP " + i));
                    Assert.NotNull(Common.FillDataSet("SELECT TMStatus FROM TMConfig"));
                    Assert.True(Common.UpdateTLPPStatusInfo("Down", 1));
                    Assert.True(Common.ClearTLPPStatictics(1));
                    // Setting the first host's count to 1 each round makes writeHostStatistics add
                    // up to at least 3 for localhost.
                    AppProperties.TMHostsObject[0].TotalSinceMidnight = 1;
                    RunningTM.Call(timer, "writeHostStatistics");
                    RunningTM.Call(timer, "writeEventStatisticsByMin");
                }
                Assert.Equal(3, tm.Count("ModuleErrors", "ModuleErrorText LIKE 'Error in module Common: pool test %'"));
                Assert.Equal(3, tm.Count("ModuleErrors", "ModuleErrorText LIKE 'pool test TLPP %'"));
                Assert.True(tm.Count("Hosts", "HostName = 'localhost' AND TotalSinceMidnight >= 3") == 1);
            }
            finally
            {
                // Restores the connection string without the pool settings.
                AppProperties.ConnectionString = connectionString;
            }
        }

        [Fact]
        public void RegistryMirrorHoldsNoSecrets()
        {
            // A fresh subkey with a random name is used, so the test does not read or leave the
            // real settings.
            RegistryKey registry = Registry.CurrentUser.CreateSubKey("DalleTraTest" + Guid.NewGuid().ToString("N"));
            registry.CreateSubKey("SOFTWARE");
            string mailPassword = AppProperties.SMTPAuthPasswort;
            AppProperties.SMTPAuthPasswort = "mail password";
            // The TM writes its mirror under RegKey instead of the real registry while the test
            // runs.
            TMService.RegistryOperation.RegKey = registry;
            try
            {
                // Debug above 4 for the event log: the TM mirrors its settings at run level 1
                RunningTM.Call(tm.Tm, "writeProperiesToRegistry");
                RegistryKey mirror = registry.OpenSubKey("SOFTWARE\\DalleTra\\TM");
                Assert.Equal(tm.ConfigPort, mirror.GetValue("TMConfigPort"));
                Assert.DoesNotContain("mail password", (string)mirror.GetValue("SMTPAuthPasswort"));
                Assert.DoesNotContain(Secret, (string)mirror.GetValue("TMSharedSecret"));
            }
            finally
            {
                TMService.RegistryOperation.RegKey = null;
                AppProperties.SMTPAuthPasswort = mailPassword;
                // registry.Name starts with the hive name, "HKEY_CURRENT_USER\DalleTraTestab12…".
                // Cutting it at the first backslash leaves the path relative to CurrentUser, which
                // DeleteSubKeyTree needs.
                Registry.CurrentUser.DeleteSubKeyTree(registry.Name.Substring(registry.Name.IndexOf('\\') + 1));
            }
        }

        [Fact]
        public void EventsOfATLPPWithoutAGroupFilterAreStoredAndTheTMStaysUp()
        {
            RunningTM.OddMinute();
            // TLPP 99 is in no TLPP group (not in the index of group filters)
            AppProperties.EventBuffer.AddMessage(DateTime.UtcNow, 1, 4, 1, "host-a", "app", "", "", "", "from a TLPP without group", "", "", "", "", "", "", 0, 0, 0, 0, 0, 99, DateTime.UtcNow.AddDays(30), "", "", 0);
            Assert.True(RunningTM.Wait(() => tm.Count("Events", "EventMessage = 'from a TLPP without group'") == 1, 10));
            Assert.Equal(9, TM.currentRunLevel);
            // The event-saving connection status is still true after such an event.
            Assert.True(AppProperties.SaveEventsToDBSQLConnectionSatus);
        }

        [Fact]
        public void RTVFiltersAreChainedByTheirAndOrFlags()
        {
            // Filter 9 passes levels 4 and below, so an info event at level 6 fails it. Filter 1
            // passes it.
            tm.Sql("INSERT INTO FilterDetails (FilterDetailsID, FilterDetailsName, FilterProgCode, FilterLastChange) VALUES (9, 'Warnings', " +
                "'if(level, <=, \"4\")\n{\nexit(true)\n}\nexit(false)', '2000-01-01 00:00:00')");
            ProcessEventsClass process = new ProcessEventsClass();
            DefinitionEventMessageList.EventMessageObject info = new DefinitionEventMessageList.EventMessageObject(DateTime.UtcNow, 1, 6, 1, "host-a", "app", "", "", "",
                "rtv: info", "", "", "", "", "", "", 0, 0, 0, 0, 0, 1, DateTime.UtcNow.AddDays(30), "", "", 0);
            try
            {
                FilterThreads.setupFilterObjects();
                // RTV session 0: 'Warnings' (drops the info event) and/or 'Pass all' (passes it)
                foreach (bool and in new[] { true, false })
                {
                    // Slot 1's And flag joins slot 1 and slot 2. With true, false AND true gives 0
                    // buffered events. With false, false OR true gives 1.
                    tm.Sql("UPDATE RTVFilterDefinitions SET RTVFilterDetails1Active = 'true', RTVFilterDetails1 = 9, RTVFilterDetailsAnd1 = '" + and.ToString().ToLower() +
                        "', RTVFilterDetails2Active = 'true', RTVFilterDetails2 = 1 WHERE RTVFilterID = 0");
                    ProcessEventsClass.updateEventProcessRelatedTables();
                    AppProperties.EventBufferForRTV[0].ClearMessages();
                    // Calls the private RTV save for session 0 directly, without a running RTV
                    // session.
                    RunningTM.Call(process, "saveMessageInOutgoingRTVBuffer", 0, info);
                    Assert.Equal(and ? 0 : 1, AppProperties.EventBufferForRTV[0].Count);
                }
            }
            finally
            {
                tm.Sql("UPDATE RTVFilterDefinitions SET RTVFilterDetails1Active = 'false', RTVFilterDetails1 = 0, RTVFilterDetailsAnd1 = NULL, RTVFilterDetails2Active = 'false', RTVFilterDetails2 = 0 WHERE RTVFilterID = 0");
                ProcessEventsClass.updateEventProcessRelatedTables();
                AppProperties.EventBufferForRTV[0].ClearMessages();
            }
        }

        [Fact]
        public void StopGoesDownToRunLevel0AndStartComesBack()
        {
            tm.Stop();
            // Stop goes through stoppingTMThreads and then the run level, status rows and a
            // refused config port are checked.
            Assert.Equal(0, TM.currentRunLevel);
            Assert.Equal("Down", tm.Sql("SELECT TMStatus FROM TMConfig WHERE TMConfigID = 1"));
            Assert.Equal("Down", tm.Sql("SELECT ModuleInfoStatus FROM ModuleInfo WHERE ModuleInfoID = 'TM-" + Environment.MachineName + "'"));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", tm.ConfigPort));
            // Restarts the TM, so the fixture and later tests find it at run level 9.
            tm.Start();
            Assert.Equal("Up", tm.Sql("SELECT TMStatus FROM TMConfig WHERE TMConfigID = 1"));
        }

        [Fact]
        public void EventRescueWritesTheBufferToTheRescueFileAndBringsItBackIntoEvents()
        {
            // The rescue file sits in LogFiles under the system folder, the path EventRescue uses.
            // Deleting it first leaves only this test's lines.
            string file = Environment.GetFolderPath(Environment.SpecialFolder.System) + "/LogFiles/TMRescuedEvents.txt";
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Delete(file);
            // Gets the TM's own rescue object, whose read-back the test turns off later.
            EventRescue tmRescue = (EventRescue)typeof(TM).GetField("objectEventRescue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tm.Tm);
            // the database is away: event processing stopped (run level 8), events wait in the buffer, rescue mode
            RunningTM.Call(tm.Tm, "goDownToRunLevel", 8);
            for (int i = 0; i < 3; i++)
                AppProperties.EventBuffer.AddMessage(DateTime.UtcNow, 1, 4, 1, "host-a", "app", "", "", "", "rescued " + i, "", "", "", "", "", "", 0, 0, 0, 0, 0, 1, DateTime.UtcNow.AddDays(30), "", "", 0);
            AppProperties.eventRescueMode = true;
            EventRescue rescue = new EventRescue();
            new Thread(rescue.startThreadEventRescueLoop).Start();
            // The rescue thread has emptied the buffer into the file. Then it is stopped, and each
            // event is one line.
            Assert.True(RunningTM.Wait(() => AppProperties.EventBuffer.Count == 0, 10));
            rescue.StopThreadEventRescueLoop = true;
            Assert.True(RunningTM.Wait(() => !rescue.isRunningThreadEventRescue, 40));
            Assert.Equal(3, File.ReadAllLines(file).Length);

            // the database is back, run level 9: the file goes into the buffer and from there into Events
            RunningTM.OddMinute();
            RunningTM.Call(tm.Tm, "goUpToRunLevel", 9);
            // With the TM's own rescue stopped before read-back, this test's thread alone moves
            // the file into the buffer. The flag is reset in finally.
            tmRescue.StopThreadEventRescueLoopPreAlert = true;   // only this test's rescue thread reads the file back
            rescue = new EventRescue();
            new Thread(rescue.startThreadEventRescueLoop).Start();
            try
            {
                // Read-back deletes the file and ends rescue mode, and the 3 events reach Events.
                Assert.True(RunningTM.Wait(() => !File.Exists(file), 10));
                Assert.False(AppProperties.eventRescueMode);
                Assert.True(RunningTM.Wait(() => tm.Count("Events", "EventMessage LIKE 'rescued %'") == 3, 10));
            }
            finally
            {
                rescue.StopThreadEventRescueLoop = true;
                tmRescue.StopThreadEventRescueLoopPreAlert = false;
            }
        }

        [Fact]
        public void ARescueFileThatDoesNotParseIsLeftFreeForTheNextRescue()
        {
            string file = Environment.GetFolderPath(Environment.SpecialFolder.System) + "/LogFiles/TMRescuedEvents.txt";
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "not an event\n");
            EventRescue tmRescue = (EventRescue)typeof(TM).GetField("objectEventRescue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tm.Tm);
            tmRescue.StopThreadEventRescueLoopPreAlert = true;   // only this test reads the file
            try
            {
                // Reading back a file whose line does not parse must leave the file in place.
                RunningTM.Call(new EventRescue(), "restoreEventsToBuffer");
                // the next rescue appends the buffer to the file
                using (StreamWriter w = new StreamWriter(file, true))
                    w.WriteLine("appended");
                // The file still holds the unparsable line plus the appended one, and it could be
                // opened for appending after the read-back.
                Assert.Equal(2, File.ReadAllLines(file).Length);
            }
            finally
            {
                tmRescue.StopThreadEventRescueLoopPreAlert = false;
                File.Delete(file);
            }
        }

        [Fact]
        public void LicenceCodesThatDoNotDecryptAreRefusedWithFunctionCode17()
        {
            try
            {
                // Plain text, and text encrypted with a secret other than the licence secret, must
                // both fail the licence check.
                foreach (string code in new[] { "no licence", DESEncryption.EncryptString("o=Example, cn=Someone, ou=IT", "not the licence secret") })
                {
                    AppProperties.LicenceCode = code;
                    // Starting from 0xF00, with every function bit set, shows that the failed
                    // check resets the limits to one host, one TLPP and no RTV or external
                    // programs.
                    RunningTM.Call(typeof(Core), "setCoreVariables", 0xF00);
                    Assert.False(Core.checkModulInfoCore());
                    Assert.Equal(new object[] { 1, 1, false, false }, new object[] { AppProperties.hostLimitation, AppProperties.TLPPLimitation, AppProperties.EnableRTV, AppProperties.enableExternalProgamsStarts });
                    // No ModuleInfo row is left with a function code other than 17.
                    Assert.Equal(0, tm.Count("ModuleInfo", "ModulInfoActiveFunctionCode <> 17"));
                }
            }
            finally
            {
                AppProperties.LicenceCode = "";
            }
        }

        [Fact]
        public void FunctionCodeBitsSetHostsTLPPsAndFunctions()
        {
            try
            {
                // hosts in bits 0-3, TLPPs in bits 4-7, then storing all events, RTV, TXT export, external programs
                RunningTM.Call(typeof(Core), "setCoreVariables", 0x400 | 0x100 | 0x30 | 0x5);
                Assert.Equal(new object[] { 5, 3, true, false, true, false },
                    new object[] { AppProperties.hostLimitation, AppProperties.TLPPLimitation, AppProperties.enableProcessingEvents, AppProperties.EnableRTV, AppProperties.enableTXTExport, AppProperties.enableExternalProgamsStarts });
                // 0xA00 is 0x800 plus 0x200: external programs and RTV, with hosts and TLPPs at 0.
                RunningTM.Call(typeof(Core), "setCoreVariables", 0xA00);
                Assert.Equal(new object[] { 0, 0, false, true, false, true },
                    new object[] { AppProperties.hostLimitation, AppProperties.TLPPLimitation, AppProperties.enableProcessingEvents, AppProperties.EnableRTV, AppProperties.enableTXTExport, AppProperties.enableExternalProgamsStarts });
            }
            finally
            {
                // 17 is 0x11, which restores one host and one TLPP as the unlicensed TM starts.
                RunningTM.Call(typeof(Core), "setCoreVariables", 17);
            }
        }
    }
}
