// Stand-in for the servers the kiosk talks to (back-office middleware, payment gateways,
// card-registration service): one HttpListener on http://127.0.0.1:<port>/ that hands each
// request to the stand-in registered for the longest matching path prefix. Tests construct it on
// a free port, Start() it, set what the stand-ins answer and read what they were sent; the program
// (Program.cs) sets what they hold from a JSON file (Load; sample.json beside this file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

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
        /// Sets what the stand-ins hold from a JSON file; a part left out holds nothing:
        /// {"products": [Product, see MiddlewareApi.Products],
        ///  "portico": {"credentials": [{licenseId, siteId, deviceId, userName, password}], "cards": {track: balance}},
        ///  "talveno": {"token", "accounts": [{cardNumber, balance, points, active, aliases: [..]}], "promotions": {code: credit}},
        ///  "eport": {"terminals": [{serialNumber, username, password}], "cards": [{track, cardId, consumerId, balance}]},
        ///  "lynx": {"username", "password", "cards": {number: credit}}}
        /// </summary>
        public void Load(string path)
        {
            var held = JObject.Parse(File.ReadAllText(path));
            Middleware.Products = held["products"] as JArray;
            foreach (var x in Part(held, "portico", "credentials"))
            {
                Portico.SetCredentials((int)x["licenseId"], (int)x["siteId"], (int)x["deviceId"], (string)x["userName"], (string)x["password"]);
            }
            foreach (JProperty x in Part(held, "portico", "cards"))
            {
                Portico.Cards[x.Name] = (decimal)x.Value;
            }
            TalveNo.Token = (string)held["talveno"]?["token"];
            foreach (var x in Part(held, "talveno", "accounts"))
            {
                TalveNo.SetAccount((string)x["cardNumber"], (decimal)x["balance"], (int?)x["points"] ?? 0, (bool?)x["active"] ?? true, x["aliases"]?.ToObject<string[]>() ?? new string[0]);
            }
            foreach (JProperty x in Part(held, "talveno", "promotions"))
            {
                TalveNo.SetPromotion(x.Name, (decimal)x.Value);
            }
            foreach (var x in Part(held, "eport", "terminals"))
            {
                EPort.SetTerminal((string)x["serialNumber"], (string)x["username"], (string)x["password"]);
            }
            foreach (var x in Part(held, "eport", "cards"))
            {
                EPort.SetCard((string)x["track"], (long)x["cardId"], (long)x["consumerId"], (decimal)x["balance"]);
            }
            Lynx.Username = (string)held["lynx"]?["username"];
            Lynx.Password = (string)held["lynx"]?["password"];
            foreach (JProperty x in Part(held, "lynx", "cards"))
            {
                Lynx.Cards[x.Name] = (decimal)x.Value;
            }
        }

        private static IEnumerable<JToken> Part(JObject held, string server, string part)
        {
            return held[server]?[part]?.Children() ?? Enumerable.Empty<JToken>();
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
