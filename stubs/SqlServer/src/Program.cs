// Stand-in for Microsoft SQL Server (no SQL Server can be had here): start command and options.
// mono SqlServer.exe --listen 127.0.0.1 --port 1433 --login DalleTra --password DalleTra --data ./sqldata
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace SqlServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            string listen = "127.0.0.1", login = "DalleTra", password = "DalleTra", data = "./sqldata";
            int port = 1433;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--listen": listen = args[i + 1]; break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--login": login = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            Server server = new Server(IPAddress.Parse(listen), port, login, password, data);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on {0}:{1}, data in {2}", listen, server.Port, Path.GetFullPath(data));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
