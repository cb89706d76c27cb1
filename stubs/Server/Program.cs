// Starts the server stand-in: dotnet run --project stubs/Server -- [port] [dlc folder]
using System;
using System.Threading;

namespace StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
            var backend = new Backend(port, args.Length > 1 ? args[1] : null);
            Console.WriteLine("stand-in server: listening on 127.0.0.1:{0}", backend.port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
