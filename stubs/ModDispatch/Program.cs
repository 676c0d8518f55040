// Stand-in for the EldaLio Mod Dispatch server: ModDispatch.exe MODS_ROOT [PORT]
using System;
using System.Threading;

namespace ModDispatch
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: ModDispatch.exe MODS_ROOT [PORT]");
                return 2;
            }
            int port = args.Length >= 2 ? int.Parse(args[1]) : 4040;
            var server = new ModDispatchServer(args[0], port);
            server.Start();
            Console.WriteLine("ModDispatch stand-in serving " + args[0] + " at " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
