// Starts a stand-in server on 127.0.0.1 until the process is stopped (see the README).
using System;
using System.Linq;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 6 && args[0] == "roku" && int.TryParse(args[1], out var port))
            {
                using (new RokuPlayer(port, args[2], args[3], args[4] == "true", args[5], args.Skip(6)))
                {
                    Console.WriteLine($"Roku player on 127.0.0.1:{port}");
                    Thread.Sleep(Timeout.Infinite);
                }
            }

            if (args.Length == 2 && args[0] == "license" && int.TryParse(args[1], out port))
            {
                using (new LicenseServer(port))
                {
                    Console.WriteLine($"Licensing server on http://127.0.0.1:{port}/ (refuses every request)");
                    Thread.Sleep(Timeout.Infinite);
                }
            }

            Console.Error.WriteLine("usage: roku <port> <name> <serial> <is-tv: true|false> <power-mode> [<id>:<type>:<name> ...]");
            Console.Error.WriteLine("       license <port>");
            return 2;
        }
    }
}
