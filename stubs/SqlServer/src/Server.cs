// Stand-in for Microsoft SQL Server: the listener and the databases (one SQLite file each in the data folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>An error that goes back to the client as an ERROR token (SqlException.Number, Class).</summary>
    public class ServerError : Exception
    {
        public int Number;
        public byte Class;
        public ServerError(int number, byte cls, string message) : base(message) { Number = number; Class = cls; }
    }

    public class Server
    {
        /// <summary>
        /// The stub knows one login and password only; SQL Server keeps many logins, each with its
        /// own rights.
        /// </summary>
        public readonly string Login, Password, DataFolder;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        TcpListener listener;
        readonly Dictionary<string, SqliteConnection> open = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
        readonly List<TcpClient> clients = new List<TcpClient>();

        public Server(IPAddress address, int port, string login, string password, string dataFolder)
        {
            Login = login; Password = password; DataFolder = dataFolder;
            listener = new TcpListener(address, port);
            Directory.CreateDirectory(dataFolder);
            if (FindDatabase("master") == null) CreateDatabase("master");
        }

        public void Start()
        {
            listener.Start();
            Thread t = new Thread(Accept);
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients) foreach (TcpClient c in clients) c.Close();
            lock (open) { foreach (SqliteConnection c in open.Values) c.Close(); open.Clear(); }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients) clients.Add(client);
                    Thread t = new Thread(() => { new TdsSession(this, client).Run(); lock (clients) clients.Remove(client); });
                    t.IsBackground = true;
                    t.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>The database's name as created, or null when it has no file.</summary>
        public string FindDatabase(string name)
        {
            foreach (string f in Directory.GetFiles(DataFolder, "*.sqlite"))
                if (string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
                    return Path.GetFileNameWithoutExtension(f);
            return null;
        }

        public void CreateDatabase(string name)
        {
            lock (open)
            {
                if (FindDatabase(name) != null) throw new ServerError(1801, 16, "Database '" + name + "' already exists. Choose a different database name.");
                // A database is only an empty SQLite file here, not SQL Server's data and log
                // files.
                SqliteConnection.CreateFile(Path.Combine(DataFolder, name + ".sqlite"));
            }
        }

        /// <summary>The one shared SQLite connection of a database; callers lock it while they use it.</summary>
        public SqliteConnection Database(string name)
        {
            lock (open)
            {
                SqliteConnection c;
                if (!open.TryGetValue(name, out c))
                {
                    // Sessions share this one connection per database and run their statements on
                    // it one at a time, not concurrently as SQL Server can.
                    c = new SqliteConnection("Data Source=" + Path.Combine(DataFolder, name + ".sqlite") + ";Version=3");
                    c.Open();
                    open[name] = c;
                }
                return c;
            }
        }
    }
}
