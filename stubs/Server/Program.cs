// Stand-in for the product's server: the console entry point.
// Usage: mono Server.exe <port> [dataDir]
using System;
using System.IO;
using System.Threading;

namespace Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8080;
            if (args.Length > 0 && !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: Server.exe <port> [dataDir]");
                return 2;
            }
            string dataDir = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var server = new StandInServer(port, dataDir);
            server.Start();
            Console.WriteLine("listening on " + server.Url);
            Console.WriteLine("data dir " + Path.GetFullPath(dataDir));
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            // stdin may be closed when started in the background, so only Ctrl+C (or a kill) ends it.
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
