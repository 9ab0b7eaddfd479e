// Stand-in for the game's servers: the command line that runs StubServer until it is killed.
using System;
using System.IO;
using System.Threading;

namespace Rennevex.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8787;
            if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && !int.TryParse(args[1], out port)))
            {
                Console.Error.WriteLine("usage: StubServer.exe <dataDir> [port, default 8787]");
                return 2;
            }
            if (!Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("no such folder: " + args[0]);
                return 2;
            }

            var server = new StubServer(args[0]);
            server.Start(port);
            Console.WriteLine($"stub server on http://127.0.0.1:{server.Port}/ serving {server.DataDir}");

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            stopped.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
