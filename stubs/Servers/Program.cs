// Stand-in for the servers the kiosk talks to (see ServerHost): run as
//   KioskServers <port> [file.json]
// with what the stand-ins hold in file.json (see ServerHost.Load and sample.json, which matches
// the settings Kiosk.Ui/Config/Configuration.xml ships for port 8090), and point the kiosk's
// server settings at http://127.0.0.1:<port>/...
using System;
using System.Threading;

namespace KioskServers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: KioskServers <port> [file.json]");
                return 2;
            }

            using (var host = new ServerHost(port))
            {
                if (args.Length > 1)
                {
                    host.Load(args[1]);
                    Console.WriteLine("Holding what " + args[1] + " sets, with " + host.Middleware.Products.Count + " products");
                }

                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };

                host.Start();
                Console.WriteLine("Listening on " + host.BaseUri);
                Console.WriteLine("  middleware API: " + host.MiddlewareUri);
                stop.WaitOne();
                host.Stop();
            }
            return 0;
        }
    }
}
