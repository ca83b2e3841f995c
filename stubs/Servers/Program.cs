// Stand-in for the servers the kiosk talks to (see ServerHost): run as
//   KioskServers <port> [products.json]
// and point the kiosk's server settings at http://127.0.0.1:<port>/...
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
                Console.Error.WriteLine("usage: KioskServers <port> [products.json]");
                return 2;
            }

            using (var host = new ServerHost(port))
            {
                if (args.Length > 1)
                {
                    host.Middleware.LoadProducts(args[1]);
                    Console.WriteLine("Products from " + args[1] + ": " + host.Middleware.Products.Count);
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
