// Test fixture: starts the SQL Server stand-in (stubs/SqlServer, in-process) on a free loopback port with a
// temporary data folder, for the tests of the parts that need SQL Server (001, 007). Use it as
// IClassFixture<SqlServerFixture>; ConnectionString(db) gives the shipped form of the connection string, with
// Pooling=false: a pool that saw a login fail (4060 before the database is created) answers with that failure
// for the next seconds, as it does with SQL Server itself.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;

namespace Tests
{
    public class SqlServerFixture : IDisposable
    {
        public const string Login = "DalleTra", Password = "DalleTra";
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "sqlserver-" + Guid.NewGuid().ToString("N"));
        readonly SqlServer.Server server;

        public SqlServerFixture()
        {
            // Port 0 lets the system pick a free port; connection strings read it back through
            // Port.
            server = new SqlServer.Server(IPAddress.Loopback, 0, Login, Password, DataFolder);
            server.Start();
        }

        public int Port { get { return server.Port; } }

        public string ConnectionString(string database)
        {
            return "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + database + ";User ID=" + Login + ";Password=" + Password + ";Pooling=false;";
        }

        public void Dispose()
        {
            // Pooled connections are dropped before the server stops, so none outlives it.
            SqlConnection.ClearAllPools();
            server.Stop();
            // A folder still in use stays behind rather than failing the run.
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }
}
