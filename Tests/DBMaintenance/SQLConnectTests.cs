/*
 * Runs DBMaintenance's SQLConnect against the server from SqlServerFixture and checks what it
 * writes to an event log in a private temporary directory. The constructor points the event log at
 * that directory and sets the static logging settings. Each test then sets
 * AppProperties.ConnectionString, calls SQLConnect and searches the collected log text.
 */
using System;
using System.IO;
using System.Linq;
using DBMaintenance;
using Xunit;

namespace Tests
{
    // DBMaintenance keeps its settings in static AppProperties: its tests run one after the other
    [Collection("DBMaintenance")]
    public class SQLConnectTests : IClassFixture<SqlServerFixture>
    {
        readonly SqlServerFixture server;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory and sees
        /// only its own log entries.
        /// </summary>
        readonly string eventLogDir = Path.Combine(Path.GetTempPath(), "dalletra-sqlconnect-" + Guid.NewGuid().ToString("N"));

        public SQLConnectTests(SqlServerFixture server)
        {
            this.server = server;
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogDir);
            AppProperties.DebugLevelToEventLog = (short)Logging.SyslogSeverityTypes.Warning;
            AppProperties.LogErrorCountToEventLogPerMinute = 0;
        }

        /// <summary>
        /// Joins the text of every *.log file below the directory. If nothing was logged yet, it
        /// returns an empty string, so the asserts still run instead of throwing.
        /// </summary>
        string EventLogText()
        {
            return Directory.Exists(eventLogDir)
                ? string.Join("\n", Directory.GetFiles(eventLogDir, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText))
                : "";
        }

        [Fact]
        public void MissingDatabaseIsCreatedFromTheShippedScripts()
        {
            AppProperties.ConnectionString = server.ConnectionString("MegaLog");
            // A missing database is reported as an empty version and logged with SQL Server error
            // 4060, not thrown.
            Assert.Equal("", SQLConnect.getDalleTraDBVersion());
            Assert.Contains("No MegaLog database found! Error code 4060", EventLogText());

            // The MSSQL scripts are looked up next to the DBMaintenance assembly, which is where
            // the finally block restores them.
            string scripts = Path.Combine(Path.GetDirectoryName(typeof(SQLConnect).Assembly.Location), "scripts", "MSSQL");
            try
            {
                Assert.True(SQLConnect.createDalleTraDB());
                Assert.DoesNotContain("Error in executing sql script", EventLogText());
                Version dbm = typeof(SQLConnect).Assembly.GetName().Version;
                // The new database's version has to begin with the assembly's major and minor; for
                // example, an assembly 1.4.x.y needs a version starting 1.4.
                Assert.StartsWith(dbm.Major + "." + dbm.Minor + ".", SQLConnect.getDalleTraDBVersion());
                Assert.True(DBMConfig.readProperiesFromDB());
                Assert.Equal((short)7, AppProperties.DBMPurgeEventsDebugOlderThan);
            }
            finally
            {
                // executeSQLScripts renames every script it ran to *.sql-bak; give them back their names
                foreach (string bak in Directory.GetFiles(scripts, "*.sql-bak"))
                    File.Move(bak, bak.Substring(0, bak.Length - "-bak".Length));
            }
        }

        [Fact]
        public void WrongPasswordIsReportedNotThrown()
        {
            // Only the password changes, so the login fails with error 18456 while the database
            // name stays valid.
            AppProperties.ConnectionString = server.ConnectionString("MegaLog").Replace("Password=DalleTra;", "Password=wrong;");
            Assert.Equal("", SQLConnect.getDalleTraDBVersion());
            Assert.Contains("No MegaLog database found! Error code 18456", EventLogText());
        }
    }
}
