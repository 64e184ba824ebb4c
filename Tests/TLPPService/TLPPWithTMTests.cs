/*
 * Runs the TLPP service's code, reached through the tlpp extern alias because both assemblies
 * define types with the same names, against the TM's config and data listeners started in the same
 * process. The constructor builds the database from the schema scripts only when the TLPPs table
 * cannot be read. It then points TM and TLPP settings at each other on loopback and starts both
 * listener threads. Each test drives one TLPP path: the config session, the shared DES encryption,
 * or a full service start that forwards a syslog datagram and stops. Dispose stops the listeners
 * the constructor started.
 */
extern alias tlpp;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using tlpp::TLPPService;
using TMService;

namespace Tests
{
    // the TLPP against the TM's config and data listeners (007) on free loopback ports, the database from the schema scripts
    [Collection("TLPP")]
    public class TLPPWithTMTests : IClassFixture<SqlServerFixture>, IDisposable
    {
        /// <summary>
        /// Gives the connection strings for the MegaLog and master databases used by Query.
        /// </summary>
        readonly SqlServerFixture sql;
        /// <summary>
        /// Dispose stops this listener through its stop flag, so each test object starts and stops
        /// its own pair of listener threads.
        /// </summary>
        readonly ServerThreadConfig configListener = new ServerThreadConfig();
        readonly ServerThreadData dataListener = new ServerThreadData();

        /// <summary>
        /// The order of steps matters: the database and the TLPP row have to exist, and the TM
        /// settings have to be in place, before the listeners start. The TLPP settings are last
        /// because they copy the TM's ports.
        /// </summary>
        public TLPPWithTMTests(SqlServerFixture sql)
        {
            this.sql = sql;
            string scripts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts", "MSSQL");
            try
            {
                // A SqlException here means the database or its tables are missing, and only then
                // are the scripts run.
                Query("MegaLog", "SELECT TLPPID FROM TLPPs");
            }
            catch (SqlException)
            {
                Query("master", "CREATE DATABASE MegaLog");
                foreach (string f in new[] { "CreateTables", "TMConfig", "ModulInfo", "FilterDetails", "TLPPFilterDefinitions", "TLPPGroups", "TLPPs" })
                    foreach (string batch in Regex.Split(Regex.Replace(File.ReadAllText(Path.Combine(scripts, f + ".sql")), @"^/\*.*$", "", RegexOptions.Multiline), @"^GO\s*$", RegexOptions.Multiline))
                        if (batch.Trim().Length > 0)
                            Query("MegaLog", batch);
            }
            // TLPP 1 gets a fresh UDP receiver port with TCP off and hash, compression and
            // encryption on. The start test then sends its datagram to the port the TLPP reads
            // back from this row.
            Query("MegaLog", "UPDATE TLPPs SET TLPPupdReceiverPort = " + TLPPServiceTests.FreePort() + ", TLPPtcpActive = 0, " +
                "TLPPTransmitHashOn = 1, TLPPTransmitCompressOn = 1, TLPPTransmitEncrytionOn = 1 WHERE TLPPID = 1");

            // The TM side reads these statics, and the listener threads started below bind to the
            // two free loopback ports.
            AppProperties.ConnectionString = sql.ConnectionString("MegaLog");
            AppProperties.TMConfigBindToIP = AppProperties.TMEventBindToIP = "127.0.0.1";
            AppProperties.TMConfigPort = TLPPServiceTests.FreePort();
            AppProperties.TMEventPort = TLPPServiceTests.FreePort();
            AppProperties.TMSharedSecret = "shared secret";
            AppProperties.EventBuffer.ClearMessages();
            // host and TLPP limits as an unlicensed TM (function code 17) starts, no host seen, no TLPP connected: the TM's tests leave theirs
            RunningTM.Call(typeof(Core), "setCoreVariables", 17);
            // Clears the TM's host statistics block, which keeps hosts seen by earlier tests from
            // counting against the host limit.
            RunningTM.Call(new TimerOneMinute(), "prepareDeleteHostStatisticBlock");
            // Sets the TM's count of connected TLPPs to 0 so the one TLPP the licence allows can
            // connect.
            ServerThreadData.connectedTLPPs = 0;
            new Thread(configListener.startThreadConfigListenerLoop).Start();
            new Thread(dataListener.startThreadDataListenerLoop).Start();
            // Nothing connects before both listener loops report that they are running.
            Assert.True(TLPPServiceTests.WaitFor(() => configListener.isRunningThreadConfig && dataListener.isRunningThreadData));

            // what the TLPP reads from TLPPService.exe.config
            TLPPProperties.TMDestinationIP = IPAddress.Loopback;
            // The TLPP connects to the config port that the TM listener was given above.
            TLPPProperties.TMConfigPort = AppProperties.TMConfigPort;
            TLPPProperties.TLPPId = 1;
            TLPPProperties.TLPPCommunicationPassword = "DalleTraTLPP";
            TLPPProperties.InterfaceBindTo = IPAddress.Loopback;
            TLPPProperties.LocalIP = IPAddress.Loopback;
            // A date this old makes the TLPP's update request ask for the full configuration, and
            // it lets the config test see that the config session replaced it.
            TLPPProperties.receivedLastConfig = TLPPProperties.receivedLastFilterDef = DateTime.Parse("01-01-2000 00:00:00");
            TLPPProperties.DebugLevelToEventLog = TLPPProperties.DebugLevelToDatabase = 0;
            TLPPProperties.IncomingEventBuffer.ClearMessages();
            TLPPProperties.OutgoingEventBuffer.ClearMessages();
        }

        /// <summary>
        /// Sets both stop flags in one assignment, then waits for both loops to end. The result of
        /// the wait is not checked.
        /// </summary>
        public void Dispose()
        {
            configListener.StopThreadConfigLoop = dataListener.StopThreadDataLoop = true;
            TLPPServiceTests.WaitFor(() => !configListener.isRunningThreadConfig && !dataListener.isRunningThreadData);
        }

        /// <summary>
        /// Opens a connection per call, because SqlDataAdapter.Fill opens and closes it. Returns
        /// the first result table, or null for statements such as CREATE or UPDATE that return no
        /// rows.
        /// </summary>
        DataTable Query(string database, string text)
        {
            using (SqlConnection connection = new SqlConnection(sql.ConnectionString(database)))
            {
                DataSet ds = new DataSet();
                new SqlDataAdapter(new SqlCommand(text, connection)).Fill(ds);
                return ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
        }

        [Fact]
        public void ConfigSessionTakesSettingsAndFiltersAndSendsErrorsAndStatistics()
        {
            // Filter slot 1 of TLPP filter definition 1 is set to filter details 1, which the test
            // expects to be named "Pass all".
            Query("MegaLog", "UPDATE TLPPFilterDefinitions SET TLPPFilterDetails1Active = 1, TLPPFilterDetails1 = 1 WHERE TLPPFilterID = 1");
            TLPPProperties.ErrorMessagesBuffer.AddMessage("TLPP00001", DateTime.UtcNow, 3, "Error in module StatisticTimer: Low threshold reached!");
            TLPPProperties.TLPPStaticticsToSend = new Messages.TLPPStaticticsObject { TLPPID = 1, TLPPVersion = new Version(1, 0), TLPPEventsReceivedLastMin = 7, TLPPEventsDroppedLastMin = 2 };

            // Runs one config session on the calling thread through the private method, so all
            // asserts below see its results once it returns.
            typeof(ConfigNetworkClient).GetMethod("startConfigNetworkClientMain", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new ConfigNetworkClient(), null);

            Assert.NotEqual(DateTime.Parse("01-01-2000 00:00:00"), TLPPProperties.receivedLastConfig);
            // The row is read after the session, so it holds the statistics that the session sent.
            DataRow tlpp = Query("MegaLog", "SELECT * FROM TLPPs WHERE TLPPID = 1").Rows[0];
            Assert.Equal(new object[] { tlpp["TLPPupdReceiverPort"], "TLPP1", true, AppProperties.TMEventPort, "shared secret" },
                new object[] { TLPPProperties.TLPPupdReceiverPort, TLPPProperties.TLPPName, TLPPProperties.TLPPTransmitEncrytionOn, TLPPProperties.TMEventPort, TLPPProperties.TMSharedSecret });
            Assert.Equal("Pass all", Assert.Single(TLPPProperties.TLPPFilterDetailsObject).FilterDetailsName);
            // The error queued before the session is gone from the TLPP buffer and appears once in
            // ModuleErrors on the TM side.
            Assert.Equal(0, TLPPProperties.ErrorMessagesBuffer.Count);
            Assert.Equal(1, Query("MegaLog", "SELECT * FROM ModuleErrors WHERE ModuleErrorSource = 'TLPP00001' AND ModuleErrorText LIKE '%Low threshold%'").Rows.Count);
            Assert.Equal(new object[] { 7, 2 }, new object[] { tlpp["TLPPEventsReceivedLastMin"], tlpp["TLPPEventsDroppedLastMin"] });
        }

        [Fact]
        public void BytesEncryptedWithAKeyOnOneSideAreDecryptedWithThatKeyOnTheOther()
        {
            // Each direction encrypts with one assembly's DESEncryption and decrypts with the
            // other's, which shows the TLPP and the TM agree on the format.
            byte[] data = Encoding.UTF8.GetBytes("event of host9"), key = Encoding.UTF8.GetBytes("shared secret");
            Assert.Equal(data, TMService.DESEncryption.Decrypt(tlpp::TLPPService.DESEncryption.Encrypt(data, key), key));
            Assert.Equal(data, tlpp::TLPPService.DESEncryption.Decrypt(TMService.DESEncryption.Encrypt(data, key), key));
            // Different keys give different ciphertext for the same bytes.
            Assert.NotEqual(TMService.DESEncryption.Encrypt(data, key), TMService.DESEncryption.Encrypt(data, Encoding.UTF8.GetBytes("another secret")));
        }

        [Fact]
        public void StartGoesUpToRunLevel5ForwardsEncryptedAndStopSendsEndc()
        {
            // The new filter returns false for level 7, so debug events are dropped, and true for
            // everything else.
            Query("MegaLog", "INSERT INTO FilterDetails (FilterDetailsName, FilterProgCode, FilterLastChange) VALUES ('Drop debug', 'if(level, =, \"7\")\r\n{\r\nexit(false)\r\n}\r\nexit(true)\r\n', GETDATE())");
            // MAX(FilterDetailsID) picks the row that was just inserted.
            Query("MegaLog", "UPDATE TLPPFilterDefinitions SET TLPPFilterDetails1Active = 1, TLPPFilterDetails1 = (SELECT MAX(FilterDetailsID) FROM FilterDetails) WHERE TLPPFilterID = 1");
            TLPP service = new TLPP();
            // Runs the service loop on its own thread through the private method, as the service
            // would, so the test can keep polling the run level.
            new Thread(() => typeof(TLPP).GetMethod("workingThreadLoop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null)).Start();
            try
            {
                Assert.True(TLPPServiceTests.WaitFor(() => TLPP.currentRunLevel == 5, 90));
                Assert.Equal("Up", Query("MegaLog", "SELECT TLPPStatus FROM TLPPs WHERE TLPPID = 1").Rows[0][0]);
                using (UdpClient client = new UdpClient())
                {
                    // The datagram holds two syslog lines. For PRI 15, facility 15/8 = 1 and
                    // severity 15%8 = 7, debug, so the filter drops that line. PRI 14 gives
                    // severity 6, and its RFC 5424 header supplies host9 and app9.
                    byte[] data = Encoding.UTF8.GetBytes("<15>dropped debug line\n<14>1 2024-01-02T03:04:05Z host9 app9 - - - forwarded line");
                    client.Send(data, data.Length, "127.0.0.1", TLPPProperties.TLPPupdReceiverPort);
                }
                Assert.True(TLPPServiceTests.WaitFor(() => AppProperties.EventBuffer.Count > 0));
                // The extra half second gives the debug line time to arrive too, so the Count of 0
                // below shows it was dropped and not just late.
                Thread.Sleep(500);
                var m = AppProperties.EventBuffer.GetMessage();
                Assert.Equal(new[] { "host9", "app9", "forwarded line" }, new[] { m.EventHostName, m.EventAppName, m.EventMessage });
                // 32 characters is the length of an MD5 hash in hex.
                Assert.Equal(32, m.EventMessageHash.Length);
                Assert.Equal(0, AppProperties.EventBuffer.Count);
            }
            finally
            {
                // OnStop is called in finally so the service thread ends even when an assert
                // fails.
                typeof(TLPP).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            }
            Assert.True(TLPPServiceTests.WaitFor(() => TLPP.currentRunLevel <= 0, 30));
            Assert.Equal("Down", Query("MegaLog", "SELECT TLPPStatus FROM TLPPs WHERE TLPPID = 1").Rows[0][0]);
        }
    }
}
