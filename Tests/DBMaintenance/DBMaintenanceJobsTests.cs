/*
 * Integration tests for the DBMaintenance service against a SQL Server database built by the
 * module's own creation scripts. The class fixture builds the database once. Each test's
 * constructor points AppProperties at it, sends registry writes to a throwaway key under
 * HKEY_CURRENT_USER and event-log entries to files in a temp folder, empties Events, QVP6 and
 * ModuleErrors, and reloads the configuration row. Private methods and statics are reached by
 * reflection through Call, GetStatic and SetStatic; Sql, Count and InsertEvent seed and check
 * rows. The DBMaintanance row persists across tests, so the tests that change it put its values
 * back in finally blocks.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using DBMaintenance;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // the stand-in with the database MegaLog created by DBMaintenance's own scripts
    public class DBMaintenanceDatabase : SqlServerFixture
    {
        /// <summary>
        /// Runs once for the whole test class, since the class takes it through IClassFixture.
        /// </summary>
        public DBMaintenanceDatabase()
        {
            AppProperties.ConnectionString = ConnectionString("MegaLog");
            string scripts = Path.Combine(Path.GetDirectoryName(typeof(SQLConnect).Assembly.Location), "scripts", "MSSQL");
            // The finally runs whether creation succeeded or not, so the script folder is usable
            // by the next run. A file "x.sql-bak" loses its last four characters and becomes
            // "x.sql".
            try
            {
                // A false result becomes an exception, so fixture creation fails and every test of
                // the class fails with it.
                if (!SQLConnect.createDalleTraDB())
                    throw new InvalidOperationException("MegaLog not created");
            }
            finally
            {
                // executeSQLScripts renames every script it ran to *.sql-bak
                foreach (string bak in Directory.GetFiles(scripts, "*.sql-bak"))
                    File.Move(bak, bak.Substring(0, bak.Length - "-bak".Length));
            }
        }
    }

    // DBMaintenance keeps its state in statics: its tests run one after the other
    [Collection("DBMaintenance")]
    public class DBMaintenanceJobsTests : IClassFixture<DBMaintenanceDatabase>, IDisposable
    {
        readonly DBMaintenanceDatabase db;
        // the registry mirror writes below this key instead of HKLM
        readonly RegistryKey registry = Registry.CurrentUser.CreateSubKey("DalleTraTest" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own log folder and
        /// EventLogText sees only that test's entries.
        /// </summary>
        readonly string eventLogDir = Path.Combine(Path.GetTempPath(), "dalletra-dbm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The module id that DBMaintenance writes into ModuleInfo and ModuleErrors; the assertions
        /// compare against "DBM-" plus the machine name.
        /// </summary>
        static readonly string Module = "DBM-" + Environment.MachineName;

        public DBMaintenanceJobsTests(DBMaintenanceDatabase db)
        {
            this.db = db;
            // Mono's EventLog reads this variable: "local:<folder>" makes it write entries as
            // files below that folder, which EventLogText reads back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogDir);
            AppProperties.ConnectionString = db.ConnectionString("MegaLog");
            // Info thresholds let Info and every more severe level through;
            // LoggingWritesUpToTheConfiguredLevels shows a message is written when its severity
            // number is at or below the threshold.
            AppProperties.DebugLevelToEventLog = (short)Logging.SyslogSeverityTypes.Info;
            AppProperties.DebugLevelToDatabase = (short)Logging.SyslogSeverityTypes.Info;
            // Zeroing the per-minute counters keeps an earlier test's messages from using up this
            // test's allowance of 20.
            AppProperties.LogErrorCountToDBPerMinute = 0;
            AppProperties.LogErrorCountToEventLogPerMinute = 0;
            AppProperties.activeFunctionCode = 17;
            // The registry mirror needs SOFTWARE under its root key;
            // ATickWhoseJobThrowsLeavesTheNextTickItsJobs removes it on purpose to make the mirror
            // throw.
            registry.CreateSubKey("SOFTWARE");
            RegistryOperation.RegKey = registry;
            // Emptying these tables lets later counts see only the rows this test creates.
            Sql("DELETE FROM Events; DELETE FROM QVP6; DELETE FROM ModuleErrors");
            // Loads the DBMaintanance row into AppProperties. Tests that change the row afterwards
            // call this again or let a timer tick reread it.
            Assert.True(DBMConfig.readProperiesFromDB());
        }

        public void Dispose()
        {
            // The static is cleared first, so nothing later writes into a key that is about to be
            // deleted.
            RegistryOperation.RegKey = null;
            // registry.Name reads "HKEY_CURRENT_USER\<test key>"; the text after the first
            // backslash is the relative path DeleteSubKeyTree expects.
            Registry.CurrentUser.DeleteSubKeyTree(registry.Name.Substring(registry.Name.IndexOf('\\') + 1));
        }

        /// <summary>
        /// Each call opens its own connection. A batch of statements joined by ';' runs in one go.
        /// The result is the first column of the first row, DBNull.Value for an SQL NULL, and null
        /// when the batch returns no rows.
        /// </summary>
        object Sql(string sql)
        {
            using (SqlConnection c = new SqlConnection(AppProperties.ConnectionString))
            {
                c.Open();
                return new SqlCommand(sql, c).ExecuteScalar();
            }
        }

        int Count(string table, string where)
        {
            // Table and condition are pasted into the SQL text as they are, so callers write
            // literals with their own quotes.
            return Convert.ToInt32(Sql("SELECT COUNT(*) FROM " + table + " WHERE " + where));
        }

        static string Date(DateTime dt)
        {
            // Produces a quoted literal such as '… 14:30:00' with no zone or 'T', ready to paste
            // into SQL.
            return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "'";
        }

        static string DaysAgo(double days)
        {
            // Counts back from UTC; a negative argument gives a future time, as DaysAgo(-1) gives
            // tomorrow.
            return Date(DateTime.UtcNow.AddDays(-days));
        }

        void InsertEvent(string dateTime, int level, string message, string deletionDate)
        {
            // The message is placed between quotes, while the dates are pasted raw. deletionDate
            // is therefore either "NULL" or a literal from Date or DaysAgo.
            Sql("INSERT INTO Events (EventDateTime, EventFacility, EventLevel, EventVersion, EventHostName, EventMessage, EventDeletionDate) VALUES ("
                + dateTime + ", 1, " + level + ", 1, 'host', '" + message + "', " + deletionDate + ")");
        }

        string EventLogText()
        {
            // With no folder yet, the result is "", so Assert.Contains fails rather than throws;
            // otherwise all *.log files are joined with newlines.
            return Directory.Exists(eventLogDir)
                ? string.Join("\n", Directory.GetFiles(eventLogDir, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText))
                : "";
        }

        static object Call(object target, string method, params object[] args)
        {
            // A Type target means a static call with a null instance; any other target is called
            // on its runtime type. A method that throws surfaces as TargetInvocationException,
            // which the throwing-tick test relies on.
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Invoke(target is Type ? null : target, args);
        }

        static void SetStatic(string field, object value)
        {
            // Writes a private static of DBMaintenance.DBMaintenance by name; GetStatic reads one
            // the same way.
            typeof(DBMaintenance.DBMaintenance).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        static object GetStatic(string field)
        {
            return typeof(DBMaintenance.DBMaintenance).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        // the timer calls TimerEvent every 5 minutes
        static void TimerTick()
        {
            // TimerEvent takes two parameters; both are passed as null here.
            Call(new DBMaintenance.Timer(), "TimerEvent", null, null);
        }

        [Fact]
        public void StartGoesUpToRunLevel4AndStopGoesDown()
        {
            DBMaintenance.DBMaintenance service = new DBMaintenance.DBMaintenance();
            try
            {
                // Run level 4 is the level the asserts below check.
                Call(service, "goUpToRunLevel", 4);
                Assert.Equal(4, DBMaintenance.DBMaintenance.currentRunLevel);
                Assert.Equal("Up", Sql("SELECT ModuleInfoStatus FROM ModuleInfo WHERE ModuleInfoID = '" + Module + "'"));
                Assert.Equal("Waiting for Job", Sql("SELECT DBMStatus FROM DBMaintanance WHERE DBMID = 1"));
            }
            finally
            {
                // In finally, so the service goes back to run level 0 even when an assertion fails
                // and the static run level does not leak into later tests.
                Call(service, "goDownToRunLevel", 0);
            }
            Assert.Equal(0, DBMaintenance.DBMaintenance.currentRunLevel);
            Assert.Equal("Down", Sql("SELECT ModuleInfoStatus FROM ModuleInfo WHERE ModuleInfoID = '" + Module + "'"));
            Assert.Equal("Down", Sql("SELECT DBMStatus FROM DBMaintanance WHERE DBMID = 1"));
        }

        [Fact]
        public void FiveMinuteCycleRereadsConfigMirrorsItAndStampsLastRun()
        {
            // DBMLastRun is set far back; the last assertion checks the tick replaced it with a
            // time within a minute of now.
            Sql("UPDATE DBMaintanance SET DBMPurgeEventsDebugOlderThan = 9, DBMLastRun = '2000-01-01 00:00:00' WHERE DBMID = 1");
            AppProperties.DebugLevelToEventLog = 5;
            try
            {
                TimerTick();
                // The new value shows up in AppProperties as a short and in the registry under the
                // test key as an int, proving the tick reread the row and mirrored it.
                Assert.Equal((short)9, AppProperties.DBMPurgeEventsDebugOlderThan);
                Assert.Equal(9, registry.OpenSubKey("SOFTWARE\\DalleTra\\DBMaintenance").GetValue("DBMPurgeEventsDebugOlderThan"));
                Assert.Equal("Waiting ...", Sql("SELECT DBMStatus FROM DBMaintanance WHERE DBMID = 1"));
                Assert.True(DateTime.UtcNow - (DateTime)Sql("SELECT DBMLastRun FROM DBMaintanance WHERE DBMID = 1") < TimeSpan.FromMinutes(1));
            }
            finally
            {
                // 7 is the value the other tests expect.
                Sql("UPDATE DBMaintanance SET DBMPurgeEventsDebugOlderThan = 7 WHERE DBMID = 1");
            }
        }

        [Fact]
        public void ATickWhoseJobThrowsLeavesTheNextTickItsJobs()
        {
            // without the key SOFTWARE the registry mirror of the 5-minute job throws
            RegistryOperation.RegKey = registry.CreateSubKey("NoSoftware");
            // The invalid key must be in place before the first tick, so that tick's registry
            // mirror throws.
            AppProperties.DebugLevelToEventLog = 5;
            try
            {
                // Call wraps the tick's exception in TargetInvocationException; catching it lets
                // the test go on to a second tick.
                try { TimerTick(); } catch (TargetInvocationException) { }   // the timer swallows what a tick throws
                // Restores a working key, so only the first tick fails.
                RegistryOperation.RegKey = registry;
                Sql("UPDATE DBMaintanance SET DBMLastRun = '2000-01-01 00:00:00' WHERE DBMID = 1");
                TimerTick();
                Assert.True(DateTime.UtcNow - (DateTime)Sql("SELECT DBMLastRun FROM DBMaintanance WHERE DBMID = 1") < TimeSpan.FromMinutes(1));
                // The failed tick must not leave timerProcessRunning set, or later ticks would
                // find it still raised.
                Assert.False(AppProperties.timerProcessRunning);
            }
            finally
            {
                // Cleared in finally in case an assertion above fails while a flag is still
                // raised.
                AppProperties.DBMaintenanceStartProcessRunning = false;
                AppProperties.timerProcessRunning = false;
            }
        }

        [Fact]
        public void PurgeBySeverityKeepsEachLevelForItsOwnDays()
        {
            // level n is kept n+1 days: a row one hour past its age goes, one hour before stays
            Sql("UPDATE DBMaintanance SET DBMPurgeEventsEmergOlderThan = 1, DBMPurgeEventsAlertOlderThan = 2, DBMPurgeEventsCriticalOlderThan = 3, DBMPurgeEventsErrorOlderThan = 4,"
                + " DBMPurgeEventsWarningOlderThan = 5, DBMPurgeEventsNoticeOlderThan = 6, DBMPurgeEventsInfoOlderThan = 7, DBMPurgeEventsDebugOlderThan = 8 WHERE DBMID = 1");
            Assert.True(DBMConfig.readProperiesFromDB());
            // Levels run 0 to 7. Level 0 is kept 1 day and level 7 is kept 8 days, which matches
            // the OlderThan values set above.
            for (int level = 0; level < 8; level++)
            {
                // 1 / 24.0 is one hour as a double (1 / 24 would be 0). For level 3, kept 4 days,
                // "old" is 4 days 1 hour back and "young" is 3 days 23 hours back.
                InsertEvent(DaysAgo(level + 1 + 1 / 24.0), level, "old", "NULL");
                InsertEvent(DaysAgo(level + 1 - 1 / 24.0), level, "young", "NULL");
            }

            Call(new MaintenanceEvents1(), "PurgeAccordingDBMConfig");

            Assert.Equal(0, Count("Events", "EventMessage = 'old'"));
            Assert.Equal(8, Count("Events", "EventMessage = 'young'"));
            // Puts back the retention values the other tests expect.
            Sql("UPDATE DBMaintanance SET DBMPurgeEventsEmergOlderThan = 365, DBMPurgeEventsAlertOlderThan = 365, DBMPurgeEventsCriticalOlderThan = 180, DBMPurgeEventsErrorOlderThan = 90,"
                + " DBMPurgeEventsWarningOlderThan = 60, DBMPurgeEventsNoticeOlderThan = 30, DBMPurgeEventsInfoOlderThan = 30, DBMPurgeEventsDebugOlderThan = 7 WHERE DBMID = 1");
        }

        [Fact]
        public void PurgeByDeletionDateRemovesOnlyPassedDates()
        {
            // The "passed" row's deletion date is one hour back and the "future" row's is
            // tomorrow. The "none" row has no deletion date and is 1000 days old, so the surviving
            // count of 2 shows this purge looks only at the deletion date, not at age.
            InsertEvent(Date(DateTime.UtcNow), 6, "passed", DaysAgo(1 / 24.0));
            InsertEvent(Date(DateTime.UtcNow), 6, "future", DaysAgo(-1));
            InsertEvent(DaysAgo(1000), 6, "none", "NULL");

            Call(new MaintenanceEvents2(), "PurgeAccordingEventDeletionDate");

            Assert.Equal(0, Count("Events", "EventMessage = 'passed'"));
            Assert.Equal(2, Count("Events", "EventMessage <> 'passed'"));
        }

        [Theory]
        [InlineData(typeof(MaintenanceEvents1), "PurgeAccordingDBMConfig", "Error deleting events according event-level and event-date/time.")]
        [InlineData(typeof(MaintenanceEvents2), "PurgeAccordingEventDeletionDate", "Error purging events according tag event-deletion-date.")]
        public void PurgeWithAMalformedConnectionStringIsLoggedNotThrown(Type purge, string method, string logged)
        {
            // "Initial Catalog" has no "=value", so the string cannot be parsed. A purge method
            // that let the error through would make Call throw and fail the test.
            AppProperties.ConnectionString = "Data Source=127.0.0.1;Initial Catalog";

            Call(Activator.CreateInstance(purge), method);

            // The logged text is read from the event-log files, not from ModuleErrors.
            Assert.Contains(logged, EventLogText());
        }

        [Theory]
        [InlineData(typeof(MaintenanceEvents1), 15, 0, 30)]      // few deleted: wait twice as long
        [InlineData(typeof(MaintenanceEvents1), 960, 0, 960)]    // up to 960 s
        [InlineData(typeof(MaintenanceEvents1), 60, 700, 60)]    // some deleted: keep
        [InlineData(typeof(MaintenanceEvents1), 60, 1500, 30)]   // many deleted: half
        [InlineData(typeof(MaintenanceEvents1), 15, 1500, 15)]   // down to 15 s
        [InlineData(typeof(MaintenanceEvents2), 15, 0, 30)]
        [InlineData(typeof(MaintenanceEvents2), 960, 0, 960)]
        [InlineData(typeof(MaintenanceEvents2), 60, 300, 60)]
        [InlineData(typeof(MaintenanceEvents2), 60, 500, 30)]
        [InlineData(typeof(MaintenanceEvents2), 15, 500, 15)]
        public void PurgeDelayFollowsTheDeletedCount(Type purge, int delay, int deleted, int nextDelay)
        {
            // The two private fields are set directly, so calculateNewDelayFactor runs without a
            // database. The data rows show the rule: 15 s with nothing deleted doubles to 30 s,
            // 960 s is the ceiling and 15 s the floor. MaintenanceEvents1 halves at 1500 deleted,
            // while MaintenanceEvents2 already halves at 500.
            object thread = Activator.CreateInstance(purge);
            FieldInfo delayField = purge.GetField("eventDeletionDelayFactor", BindingFlags.NonPublic | BindingFlags.Instance);
            delayField.SetValue(thread, delay);
            purge.GetField("eventDeletionSum", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(thread, deleted);
            Call(thread, "calculateNewDelayFactor");
            Assert.Equal(nextDelay, delayField.GetValue(thread));
        }

        [Fact]
        public void ExportAtDailyPurgeTimeIsRefusedWithoutLicence()
        {
            // A unique folder, so an export file from another run cannot satisfy or break the
            // assertions.
            string exportDir = Path.Combine(Path.GetTempPath(), "dalletra-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(exportDir);
            // Twelve hours before today's UTC midnight, so the event belongs to the previous day
            // that the export covers.
            InsertEvent(Date(DateTime.UtcNow.Date.AddHours(-12)), 6, "yesterday", "NULL");
            // The daily purge time is set to the current UTC hour and minute, and the config is
            // reloaded, so this tick counts as the daily purge.
            Sql("UPDATE DBMaintanance SET DBMExportToTXTPath = '" + exportDir + "', DBMExportToTxtPastDay = 1, DBMExportToTxtDeleteAfterExport = 1,"
                + " DBMDailyPurgeTime = '" + DateTime.UtcNow.ToString("HH:mm") + "' WHERE DBMID = 1");
            Assert.True(DBMConfig.readProperiesFromDB());
            try
            {
                TimerTick();
                // Without a licence, the export is refused and logged. No file is written and the
                // event stays, even though DeleteAfterExport is on.
                Assert.Contains("Your MegaLog license does not allow to export events to file.", EventLogText());
                Assert.Empty(Directory.GetFiles(exportDir));
                Assert.Equal(1, Count("Events", "EventMessage = 'yesterday'"));
            }
            finally
            {
                Directory.Delete(exportDir, true);
                // Puts back the export path, the delete flag and the daily time the other tests
                // expect.
                Sql("UPDATE DBMaintanance SET DBMExportToTXTPath = '/tmp/DalleTraExport', DBMExportToTxtDeleteAfterExport = 0, DBMDailyPurgeTime = '02:00' WHERE DBMID = 1");
            }
        }

        [Fact]
        public void ExportPathTestWritesTestLogIntoTheFolder()
        {
            string exportDir = Path.Combine(Path.GetTempPath(), "dalletra-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(exportDir);
            AppProperties.DBMExportToTXTPath = exportDir;
            // A fixed DBMConfigUpdated, so the check below can show that a passing path test
            // copies it into lastTXTFilePathCheck.
            AppProperties.DBMConfigUpdated = new DateTime(2020, 1, 2);
            try
            {
                Assert.True(MaintenanceEventsExport.TestExportToFilePath());
                // The test file written during the check is removed again, leaving the folder
                // empty.
                Assert.Empty(Directory.GetFileSystemEntries(exportDir));
                Assert.Equal(AppProperties.DBMConfigUpdated, AppProperties.lastTXTFilePathCheck);

                // test.log goes into the folder: where it cannot be written, the test fails and says so in the QVP6
                Directory.CreateDirectory(Path.Combine(exportDir, "test.log"));
                // Clears QVP6, so the count below finds only the entry from this failing check.
                Sql("DELETE FROM QVP6");
                Assert.False(MaintenanceEventsExport.TestExportToFilePath());
                Assert.Equal(1, Count("QVP6", "QVP6Info LIKE 'Error with file export path.%'"));
            }
            finally
            {
                Directory.Delete(exportDir, true);
            }
        }

        [Fact]
        public void MidnightHousekeepingRemovesRowsPastTheirAges()
        {
            Sql("DELETE FROM Hosts; DELETE FROM EventStatisticsByMin; DELETE FROM EventStatisticsByHour; DELETE FROM EventStatisticsByDay");
            // Confirms the 30-day host retention from the config before seeding hosts at 30.1 and
            // 29.9 days.
            Assert.Equal((short)30, AppProperties.DBMEPurgeHostsEntriesOlderThen);
            Sql("INSERT INTO Hosts (HostName, HostLastContact) VALUES ('old', " + DaysAgo(30.1) + ")");
            Sql("INSERT INTO Hosts (HostName, HostLastContact) VALUES ('young', " + DaysAgo(29.9) + ")");
            // An acknowledged QVP6 row from now goes, an unacknowledged one at 7.1 days goes, and
            // one at 6.9 days stays. Acknowledged rows are removed whatever their age.
            Sql("INSERT INTO QVP6 (QVP6InfoDate, QVP6Acknowlege, QVP6Info, QVP6Sound) VALUES (" + DaysAgo(0) + ", 'true', 'old', 0)");
            Sql("INSERT INTO QVP6 (QVP6InfoDate, QVP6Acknowlege, QVP6Info, QVP6Sound) VALUES (" + DaysAgo(7.1) + ", 'false', 'old', 0)");
            Sql("INSERT INTO QVP6 (QVP6InfoDate, QVP6Acknowlege, QVP6Info, QVP6Sound) VALUES (" + DaysAgo(6.9) + ", 'false', 'young', 0)");
            Sql("INSERT INTO ModuleErrors (ModuleErrorDateTime, ModuleErrorText) VALUES (" + DaysAgo(7.1) + ", 'old')");
            Sql("INSERT INTO ModuleErrors (ModuleErrorDateTime, ModuleErrorText) VALUES (" + DaysAgo(6.9) + ", 'young')");
            // Each entry pairs a table suffix with its retention in days. One row is seeded two
            // days past the retention with EventsInfo 1 and one two days inside it with EventsInfo
            // 2, so a SUM of 2 means only the young row is left.
            foreach (string table in new[] { "Min 14", "Hour 365", "Day 1461" })
            {
                string[] t = table.Split(' ');
                int days = int.Parse(t[1]);
                Sql("INSERT INTO EventStatisticsBy" + t[0] + " (EventStatisticTimeStamp, EventsInfo) VALUES (" + DaysAgo(days + 2) + ", 1)");
                Sql("INSERT INTO EventStatisticsBy" + t[0] + " (EventStatisticTimeStamp, EventsInfo) VALUES (" + DaysAgo(days - 2) + ", 2)");
            }

            Call(new DBMaintenance.Timer(), "DBMaintenanceMidnightJobs");

            Assert.Equal("young", Sql("SELECT HostName FROM Hosts"));
            Assert.Equal("young", Sql("SELECT QVP6Info FROM QVP6"));
            Assert.Equal(1, Count("QVP6", "1 = 1"));
            Assert.Equal(0, Count("ModuleErrors", "ModuleErrorText = 'old'"));
            Assert.Equal(1, Count("ModuleErrors", "ModuleErrorText = 'young'"));
            foreach (string t in new[] { "Min", "Hour", "Day" })
                Assert.Equal(2, Convert.ToInt32(Sql("SELECT SUM(EventsInfo) FROM EventStatisticsBy" + t)));
        }

        [Fact]
        public void WatchdogWritesQVP6AndRequestsRestart()
        {
            // Run level 4 and a counter of 10 put the service in the state in which this tick's
            // watchdog writes its alert.
            DBMaintenance.DBMaintenance.currentRunLevel = 4;
            AppProperties.WatchdogMaintenanceEvents1Count = 10;
            try
            {
                TimerTick();
                Assert.Equal(1, Count("QVP6", "QVP6Info LIKE 'DBM Watchdog: Watchdog detected a hanging SQL connection%' AND QVP6Acknowlege = 'false'"));
                // Requesting run level 0 and setting goDownToRunLevelIsOngoing is the restart
                // request.
                Assert.Equal((short)0, GetStatic("threadRequestedRunLevel"));
                Assert.True((bool)GetStatic("goDownToRunLevelIsOngoing"));
                Assert.Equal(1, AppProperties.WatchdogMaintenanceEvents1Count);
            }
            finally
            {
                // Resets the run level, the requested level, the going-down flag and both watchdog
                // counters, so later ticks see a service at rest.
                DBMaintenance.DBMaintenance.currentRunLevel = 0;
                SetStatic("threadRequestedRunLevel", (short)-1);
                SetStatic("goDownToRunLevelIsOngoing", false);
                AppProperties.WatchdogMaintenanceEvents1Count = 0;
                AppProperties.WatchdogMaintenanceEvents2Count = 0;
            }
        }

        [Fact]
        public void LoggingWritesUpToTheConfiguredLevels()
        {
            // Thresholds of Error for the database and Warning for the event log: Error (3) goes
            // to both, Warning only to the log, Notice to neither.
            AppProperties.DebugLevelToDatabase = (short)Logging.SyslogSeverityTypes.Error;
            AppProperties.DebugLevelToEventLog = (short)Logging.SyslogSeverityTypes.Warning;

            Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.MaintenanceHosts, "to both");
            Logging.logMessage(Logging.SyslogSeverityTypes.Warning, Logging.DBMModuleNames.MaintenanceHosts, "to event log");
            Logging.logMessage(Logging.SyslogSeverityTypes.Notice, Logging.DBMModuleNames.MaintenanceHosts, "to none");

            // Entries read "<Level> in module <name>: <text>", with the severity number and the
            // module id stored alongside.
            Assert.Equal(1, Count("ModuleErrors", "ModuleErrorSource = '" + Module + "' AND ModuleErrorSeverity = 3 AND ModuleErrorText = 'Error in module MaintenanceHosts: to both'"));
            Assert.Equal(1, Count("ModuleErrors", "1 = 1"));
            string log = EventLogText();
            Assert.Contains("Error in module MaintenanceHosts: to both", log);
            Assert.Contains("Warning in module MaintenanceHosts: to event log", log);
            Assert.DoesNotContain("to none", log);
        }

        [Fact]
        public void LoggingStopsAtTwentyMessagesPerLevelStep()
        {
            // A threshold of 0 lets only Emergency through; all 25 messages are Emergency, so only
            // the per-minute limit stops them.
            AppProperties.DebugLevelToDatabase = 0;
            AppProperties.DebugLevelToEventLog = 0;
            AppProperties.LogErrorCountToDBPerMinute = 0;
            AppProperties.LogErrorCountToEventLogPerMinute = 0;
            for (int i = 0; i < 25; i++)
                Logging.logMessage(Logging.SyslogSeverityTypes.Emergency, Logging.DBMModuleNames.Logging, "flood " + i);

            // 20 rows reach the database. The log holds messages 0 to 19 plus one suppression
            // notice in place of the other five.
            Assert.Equal(20, Count("ModuleErrors", "ModuleErrorText LIKE '%flood%'"));
            string log = EventLogText();
            Assert.Contains("flood 19", log);
            Assert.DoesNotContain("flood 20", log);
            Assert.Contains("Further event log entries are surpressed because of reaching threashold of 20 messages/minute.", log);
        }

        [Fact]
        public void UpdateScriptStatementsMaySpanLines()
        {
            // The update folder sits beside the DBMaintenance assembly; checkForDBUpdates picks
            // "update.for.<databaseVersion>.sql" from it.
            string updates = Path.Combine(Path.GetDirectoryName(typeof(SQLConnect).Assembly.Location), "updates", "MSSQL");
            Directory.CreateDirectory(updates);
            AppProperties.databaseVersion = "0.9.test";
            // The script holds a comment and one statement spread over three lines, ended by GO,
            // to show that a statement's lines are joined before it runs.
            File.WriteAllText(Path.Combine(updates, "update.for.0.9.test.sql"), "/* a statement over three lines */\nUPDATE DBMaintanance\nSET DBMStatus = 'updated'\nWHERE DBMID = 1\nGO\n");
            try
            {
                Assert.True(SQLConnect.checkForDBUpdates());
                Assert.DoesNotContain("Error in executing sql script", EventLogText());
                Assert.Equal("updated", Sql("SELECT DBMStatus FROM DBMaintanance WHERE DBMID = 1"));
            }
            finally
            {
                // Deletes the whole "updates" folder, MSSQL included, so later runs find no update
                // script.
                Directory.Delete(Path.GetDirectoryName(updates), true);
            }
        }

        [Fact]
        public void RegistryReadOfAMissingKeyOrValueGivesNull()
        {
            // Only the value DBMDailyPurgeTime exists, under the test's own root key.
            registry.CreateSubKey("SOFTWARE\\DalleTra\\DBMaintenance").SetValue("DBMDailyPurgeTime", "02:00");

            Assert.Equal("02:00", RegistryOperation.RetrivedFromRegistry("SOFTWARE\\DalleTra\\DBMaintenance", "DBMDailyPurgeTime"));
            // A missing value and a missing key both give null, not an exception.
            Assert.Null(RegistryOperation.RetrivedFromRegistry("SOFTWARE\\DalleTra\\DBMaintenance", "NoSuchValue"));
            Assert.Null(RegistryOperation.RetrivedFromRegistry("SOFTWARE\\DalleTra\\NoSuchKey", "DBMDailyPurgeTime"));
        }
    }
}
