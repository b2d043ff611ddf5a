// Stand-in for the Moxa ioLogik digital output module (a device): runs the Modbus/TCP server on 127.0.0.1
// at the port given as the first argument (default 5020; the real module's 502 needs root on Linux) until killed.
using System;
using System.Threading;

namespace IoLogik
{
    public static class Program
    {
        public const int DefaultPort = 5020;

        public static int Main(string[] args)
        {
            int port = DefaultPort;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 0 || port > 65535))
            {
                Console.Error.WriteLine("Usage: IoLogik.exe [port]   (default {0}, 0 = a free port)", DefaultPort);
                return 2;
            }

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };

            using (var server = new ModbusServer { Verbose = true })
            {
                port = server.Start(port);
                Console.WriteLine("ioLogik stand-in listening on 127.0.0.1:{0} ({1} coils).", port, ModbusServer.CoilCount);
                stopped.WaitOne();
            }
            return 0;
        }
    }
}
