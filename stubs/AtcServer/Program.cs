// Starts the ATC server stand-in: mono AtcServer.exe <port> [pingrate[,loglevel]]
using System;
using System.Threading;

namespace AtcServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono AtcServer.exe <port> [pingrate[,loglevel]]");
                return 1;
            }
            AtcServerHost host = new AtcServerHost(port);
            if (args.Length > 1) host.PingRate = args[1];
            host.Start();
            Console.WriteLine("ATC server stand-in on http://127.0.0.1:{0} (Ctrl+C stops it)", port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
