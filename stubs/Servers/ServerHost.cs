// Stand-in for the servers the kiosk talks to (back-office middleware, payment gateways,
// card-registration service): one HttpListener on http://127.0.0.1:<port>/ that hands each
// request to the stand-in registered for the longest matching path prefix. Tests construct it on
// a free port, Start() it, set what the stand-ins answer and read what they were sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace KioskServers
{
    /// <summary>
    /// One stand-in server, reached under the path prefix it is registered with.
    /// </summary>
    public interface iRequestHandler
    {
        void Handle(Exchange exchange);
    }

    public class ServerHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, iRequestHandler> handlers = new Dictionary<string, iRequestHandler>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> requests = new List<string>();
        private readonly object sync = new object();
        private Thread thread;
        private volatile bool running;

        public int Port { get; private set; }

        public string BaseUri
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        /// <summary>
        /// The back-office middleware API, under /middleware/.
        /// </summary>
        public MiddlewareApi Middleware { get; private set; }

        /// <summary>
        /// The value for the kiosk's Middleware.MiddlewareUri setting.
        /// </summary>
        public string MiddlewareUri
        {
            get { return "http://127.0.0.1:" + Port + MiddlewareApi.Prefix; }
        }

        /// <summary>
        /// The payment gateways, each under its Prefix (see its file).
        /// </summary>
        public PorticoApi Portico { get; } = new PorticoApi();
        public TalveNoApi TalveNo { get; } = new TalveNoApi();
        public EPortApi EPort { get; } = new EPortApi();
        public LynxApi Lynx { get; } = new LynxApi();
        public CardRegistrationApi CardRegistration { get; } = new CardRegistrationApi();

        /// <summary>
        /// Every request received, as "METHOD /path", oldest first.
        /// </summary>
        public List<string> Requests
        {
            get { lock (sync) { return new List<string>(requests); } }
        }

        public ServerHost(int port)
        {
            Port = port;
            Middleware = new MiddlewareApi();
            Register(MiddlewareApi.Prefix, Middleware);
            Register(PorticoApi.Prefix, Portico);
            Register(TalveNoApi.Prefix, TalveNo);
            Register(EPortApi.Prefix, EPort);
            Register(LynxApi.Prefix, Lynx);
            Register(CardRegistrationApi.Prefix, CardRegistration);
        }

        /// <summary>
        /// A port nothing listens on at the moment of asking.
        /// </summary>
        public static int GetFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// prefix is a path such as "/middleware/"; a request goes to the handler with the
        /// longest prefix its path starts with.
        /// </summary>
        public void Register(string prefix, iRequestHandler handler)
        {
            lock (sync)
            {
                handlers[prefix] = handler;
            }
        }

        public void Start()
        {
            listener.Prefixes.Add(BaseUri);
            listener.Start();
            running = true;
            thread = new Thread(Listen) { IsBackground = true, Name = "KioskServers " + Port };
            thread.Start();
        }

        public void Stop()
        {
            if (running)
            {
                running = false;
                try
                {
                    listener.Stop();
                    listener.Close();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("KioskServers: stop: " + e.Message);
                }
                thread.Join(5000);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Listen()
        {
            while (running)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e)
                {
                    if (running)
                    {
                        Console.Error.WriteLine("KioskServers: listener: " + e.Message);
                    }
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => Dispatch(context));
            }
        }

        private void Dispatch(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            KeyValuePair<string, iRequestHandler> match;
            lock (sync)
            {
                requests.Add(context.Request.HttpMethod + " " + path);
                match = handlers.Where(h => path.StartsWith(h.Key, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(h => h.Key.Length).FirstOrDefault();
            }

            var exchange = new Exchange(context, match.Key == null ? path : path.Substring(match.Key.Length));
            try
            {
                if (match.Value == null)
                {
                    exchange.Respond(404, "no stand-in server under " + path, "text/plain");
                }
                else
                {
                    match.Value.Handle(exchange);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("KioskServers: " + context.Request.HttpMethod + " " + path + ": " + e);
                exchange.Respond(500, e.Message, "text/plain");
            }
        }
    }
}
