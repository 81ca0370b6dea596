/*
 * Stand-in for the Interactive Brokers gateway for this project (not the real gateway).
 * Usage: dotnet run --project stubs/IBGateway -- <contracts.csv> [port]   (port 7496 by default)
 */
using System;
using System.Threading;

namespace IBGateway
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("Usage: IBGateway <contracts.csv> [port]");
                return 2;
            }
            var server = new GatewayServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 7496);
            server.Start();
            Console.WriteLine($"IB gateway stand-in listening on 127.0.0.1:{server.Port} with {server.Count} contracts");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
