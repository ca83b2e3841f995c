// Stand-in for the back-office middleware API that MiddlewareService.MiddlewareClient calls
// (base address = the kiosk's Middleware.MiddlewareUri, e.g. http://127.0.0.1:<port>/middleware/,
// JSON bodies, API key in the X-Api-Key header). It keeps what it is sent in memory and answers
// only from what it holds:
//   POST /provision                          ProvisionRequest -> {activationCode, apiKey, name} (no key needed)
//   POST /equipment/{name}/heartbeat         -> "" or {"Command":"..."} (each set command once)
//   POST /terminals/{serial}/heartbeat       {IpAddress}
//   PUT  /equipment/{name}/metadata          Metadata
//   GET  /equipment/{name}/products          -> [Product]
//   GET  /equipment/{name}/weather           -> Weather (404 while none is held)
//   GET  /equipment/{name}/advertisements    -> [Advertisement]
//   GET  /equipment/{name}/files/{guid}      -> {DataFileGuid, Filename, MimeType, Data (base64)} (404 when not held)
//   POST /equipment/{name}/sales             [Sale]
//   POST /equipment/{name}/reloads           [Reload]
//   POST /equipment/{name}/collections       Collection
//   POST /equipment/{name}/messages          [Message]
//   POST /equipment/{name}/events            [Event]
// A missing or wrong API key gets 401; a name other than the issued one gets 404; a malformed
// body gets 400; while Unavailable every request gets 503.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace KioskServers
{
    public class MiddlewareApi : iRequestHandler
    {
        public const string Prefix = "/middleware/";
        public const string API_KEY_HEADER = "X-Api-Key";

        private readonly object sync = new object();
        private readonly Random random = new Random();
        private readonly Queue<string> commands = new Queue<string>();
        private readonly Dictionary<Guid, JObject> files = new Dictionary<Guid, JObject>();
        private readonly List<JObject> provisionRequests = new List<JObject>();
        private readonly List<string> heartbeats = new List<string>();
        private readonly List<JObject> metadata = new List<JObject>();
        private readonly List<JObject> sales = new List<JObject>();
        private readonly List<JObject> reloads = new List<JObject>();
        private readonly List<JObject> collections = new List<JObject>();
        private readonly List<JObject> messages = new List<JObject>();
        private readonly List<JObject> events = new List<JObject>();
        private JArray products = new JArray();
        private JArray advertisements = new JArray();
        private JObject weather;

        #region Provisioning
        /// <summary>
        /// The one API key accepted. Null until provisioning issues one (or the caller sets it):
        /// until then every request but provisioning gets 401.
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// The equipment name issued with the key; requests for another name get 404. When unset
        /// at provisioning it becomes "Kiosk-" + the request's tag.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The code the back office shows for this kiosk; made at the first provisioning request.
        /// </summary>
        public string ActivationCode { get; private set; }

        /// <summary>
        /// Whether the back office has activated the kiosk. While false, provisioning answers the
        /// activation code only (no key, no name), as for a kiosk waiting to be activated.
        /// </summary>
        public bool Activated { get; set; } = true;

        /// <summary>
        /// While true every request gets 503, as when the back office is down.
        /// </summary>
        public bool Unavailable { get; set; }
        #endregion

        #region What it answers
        /// <summary>
        /// JSON array of products, each {Code, Name, Area, Price, Fee, Discount, Deposit,
        /// TaxRate1..4, TaxID1..4, HotButton, Barcodes: [..]}.
        /// </summary>
        public JArray Products
        {
            get { lock (sync) { return products; } }
            set { lock (sync) { products = value ?? new JArray(); } }
        }

        /// <summary>
        /// JSON array of advertisements, each {Id, PlacementType, Title, Description, StartDate,
        /// EndDate, ScreenSaver, HomeScreen, FullScreen, ShowTitle, DataFileGuid, LastUpdated};
        /// their files are added with AddFile.
        /// </summary>
        public JArray Advertisements
        {
            get { lock (sync) { return advertisements; } }
            set { lock (sync) { advertisements = value ?? new JArray(); } }
        }

        /// <summary>
        /// {Temperature, Icon}; null answers 404.
        /// </summary>
        public JObject Weather
        {
            get { lock (sync) { return weather; } }
            set { lock (sync) { weather = value; } }
        }

        public void AddFile(Guid guid, byte[] data, string mimeType, string filename)
        {
            var file = new JObject
            {
                ["DataFileGuid"] = guid,
                ["Filename"] = filename,
                ["MimeType"] = mimeType,
                ["Data"] = data
            };
            lock (sync)
            {
                files[guid] = file;
            }
        }

        /// <summary>
        /// The next heartbeat is answered {"Command": command}; commands queue up and each is
        /// answered once.
        /// </summary>
        public void AddCommand(string command)
        {
            lock (sync)
            {
                commands.Enqueue(command);
            }
        }
        #endregion

        #region What it was sent (copies, oldest first)
        public List<JObject> ProvisionRequests { get { return Copy(provisionRequests); } }
        /// <summary>
        /// The equipment name of each heartbeat.
        /// </summary>
        public List<string> Heartbeats { get { lock (sync) { return new List<string>(heartbeats); } } }
        public List<JObject> Metadata { get { return Copy(metadata); } }
        public List<JObject> Sales { get { return Copy(sales); } }
        public List<JObject> Reloads { get { return Copy(reloads); } }
        public List<JObject> Collections { get { return Copy(collections); } }
        public List<JObject> Messages { get { return Copy(messages); } }
        public List<JObject> Events { get { return Copy(events); } }
        #endregion

        public void Handle(Exchange exchange)
        {
            if (Unavailable)
            {
                exchange.Respond(503, "unavailable", "text/plain");
                return;
            }

            var segments = exchange.Segments;
            if (segments.Length == 1 && segments[0] == "provision")
            {
                Expect(exchange, "POST", () => Provision(exchange));
                return;
            }

            if (ApiKey == null || exchange.Header(API_KEY_HEADER) != ApiKey)
            {
                exchange.Respond(401, "wrong API key", "text/plain");
                return;
            }

            if (segments.Length == 3 && segments[0] == "terminals" && segments[2] == "heartbeat")
            {
                Expect(exchange, "POST", () => TerminalHeartbeat(exchange));
                return;
            }

            if (segments.Length < 3 || segments[0] != "equipment")
            {
                exchange.Respond(404, "unknown path " + exchange.Path, "text/plain");
                return;
            }

            var name = segments[1];
            if (Name != null && name != Name)
            {
                exchange.Respond(404, "unknown equipment " + name, "text/plain");
                return;
            }

            var resource = segments[2];
            if (segments.Length == 4 && resource == "files")
            {
                Expect(exchange, "GET", () => GetFile(exchange, segments[3]));
                return;
            }
            if (segments.Length != 3)
            {
                exchange.Respond(404, "unknown path " + exchange.Path, "text/plain");
                return;
            }

            switch (resource)
            {
                case "heartbeat":
                    Expect(exchange, "POST", () => Heartbeat(exchange, name));
                    break;
                case "metadata":
                    Expect(exchange, "PUT", () => Keep(exchange, metadata, false));
                    break;
                case "products":
                    Expect(exchange, "GET", () => exchange.RespondJson(Products));
                    break;
                case "advertisements":
                    Expect(exchange, "GET", () => exchange.RespondJson(Advertisements));
                    break;
                case "weather":
                    Expect(exchange, "GET", () =>
                    {
                        var held = Weather;
                        if (held == null)
                        {
                            exchange.Respond(404, "no weather held", "text/plain");
                        }
                        else
                        {
                            exchange.RespondJson(held);
                        }
                    });
                    break;
                case "sales":
                    Expect(exchange, "POST", () => Keep(exchange, sales, true));
                    break;
                case "reloads":
                    Expect(exchange, "POST", () => Keep(exchange, reloads, true));
                    break;
                case "collections":
                    Expect(exchange, "POST", () => Keep(exchange, collections, false));
                    break;
                case "messages":
                    Expect(exchange, "POST", () => Keep(exchange, messages, true));
                    break;
                case "events":
                    Expect(exchange, "POST", () => Keep(exchange, events, true));
                    break;
                default:
                    exchange.Respond(404, "unknown path " + exchange.Path, "text/plain");
                    break;
            }
        }

        private static void Expect(Exchange exchange, string method, Action action)
        {
            if (string.Equals(exchange.Method, method, StringComparison.OrdinalIgnoreCase))
            {
                action();
            }
            else
            {
                exchange.Respond(405, exchange.Method + " not allowed on " + exchange.Path, "text/plain");
            }
        }

        private void Provision(Exchange exchange)
        {
            var request = exchange.ReadJson() as JObject;
            if (request == null)
            {
                exchange.Respond(400, "expected a JSON object", "text/plain");
                return;
            }

            var answer = new JObject();
            lock (sync)
            {
                provisionRequests.Add(request);
                if (ActivationCode == null)
                {
                    ActivationCode = random.Next(100000, 1000000).ToString();
                }
                answer["activationCode"] = ActivationCode;
                if (Activated)
                {
                    if (ApiKey == null)
                    {
                        ApiKey = Guid.NewGuid().ToString("N");
                    }
                    if (Name == null)
                    {
                        Name = "Kiosk-" + (string)request["tag"];
                    }
                    answer["apiKey"] = ApiKey;
                    answer["name"] = Name;
                }
            }
            exchange.RespondJson(answer);
        }

        private void Heartbeat(Exchange exchange, string name)
        {
            string command = null;
            lock (sync)
            {
                heartbeats.Add(name);
                if (commands.Count > 0)
                {
                    command = commands.Dequeue();
                }
            }
            if (command == null)
            {
                exchange.Respond(200);
            }
            else
            {
                exchange.RespondJson(new JObject { ["Command"] = command });
            }
        }

        private void TerminalHeartbeat(Exchange exchange)
        {
            if (!(exchange.ReadJson() is JObject))
            {
                exchange.Respond(400, "expected a JSON object", "text/plain");
                return;
            }
            exchange.Respond(200);
        }

        private void GetFile(Exchange exchange, string id)
        {
            Guid guid;
            JObject file = null;
            if (Guid.TryParse(id, out guid))
            {
                lock (sync)
                {
                    files.TryGetValue(guid, out file);
                }
            }
            if (file == null)
            {
                exchange.Respond(404, "no file " + id, "text/plain");
            }
            else
            {
                exchange.RespondJson(file);
            }
        }

        /// <summary>
        /// Keeps a posted object, or each object of a posted array.
        /// </summary>
        private void Keep(Exchange exchange, List<JObject> list, bool array)
        {
            var json = exchange.ReadJson();
            var items = new List<JObject>();
            if (array && json is JArray)
            {
                foreach (var item in (JArray)json)
                {
                    if (!(item is JObject))
                    {
                        items = null;
                        break;
                    }
                    items.Add((JObject)item);
                }
            }
            else if (!array && json is JObject)
            {
                items.Add((JObject)json);
            }
            else
            {
                items = null;
            }

            if (items == null)
            {
                exchange.Respond(400, array ? "expected a JSON array of objects" : "expected a JSON object", "text/plain");
                return;
            }
            lock (sync)
            {
                list.AddRange(items);
            }
            exchange.Respond(200);
        }

        private List<JObject> Copy(List<JObject> list)
        {
            lock (sync)
            {
                return new List<JObject>(list);
            }
        }
    }
}
