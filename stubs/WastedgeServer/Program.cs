// Stand-in for the company's Wastedge web server, as a program: WastedgeServer.exe [port] (default 8080).
using System;
using System.Threading;

namespace WastedgeServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 8080;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 0 || port > 65535))
            {
                Console.Error.WriteLine("Usage: WastedgeServer.exe [port]");
                return 2;
            }

            using (var server = new StandInServer())
            {
                server.Start(port);
                Console.WriteLine($"Wastedge stand-in server listening on {server.Url} (Ctrl+C to stop)");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
