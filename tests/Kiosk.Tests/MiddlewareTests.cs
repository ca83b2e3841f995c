/*
 * Runs MiddlewareService against an in-process ServerHost that records each request line and
 * serves configurable products, advertisements, weather, files and commands. Build writes the
 * settings to the database, sets every worker interval to 0 unless the test turns it on, and
 * constructs the service with its device, temperature and credit handler services. Start runs the
 * timed workers, while direct calls such as UpdateProducts or PostMessages each run a single pass.
 * The tests cover provisioning, heartbeat commands, unauthorized answers, product and
 * advertisement sync, paged posting of sales, reloads, messages, events and collections, and the
 * client's failure handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CreditHandler;
using DeviceService.Devices;
using Kiosk.Database;
using KioskServers;
using MiddlewareService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kiosk.Tests
{
    public class MiddlewareTests : DatabaseTest
    {
        /// <summary>
        /// The key and name that Build sets the server to accept; tests change them afterwards to
        /// provoke provisioning or 401 answers.
        /// </summary>
        private const string ApiKey = "0123456789abcdef";
        private const string Name = "KIOSKTEST";

        /// <summary>
        /// Every worker interval, off (0) unless a test turns it on.
        /// </summary>
        private static readonly string[] Intervals =
        {
            "Middleware.MiddlewareProvisioning", "Middleware.MiddlewareSendHeartbeat", "Middleware.MiddlewareUpdateProducts",
            "Middleware.MiddlewareUpdateLocation", "Middleware.MiddlewareSendSales", "Middleware.MiddlewareSendCollections",
            "Middleware.MiddlewareSendMessages", "Middleware.MiddlewareUpdateAdvertisements", "Middleware.MiddlewareSendReloads"
        };

        /// <summary>
        /// Each test instance gets its own server on a free port; the constructor starts it and
        /// Dispose tears it down.
        /// </summary>
        private readonly ServerHost host = new ServerHost(ServerHost.GetFreePort());
        private MiddlewareService.MiddlewareService service;
        /// <summary>
        /// Dispose calls Stop only when Start ran, because tests that call passes directly never
        /// start the workers.
        /// </summary>
        private bool started;

        public MiddlewareTests()
        {
            host.Start();
        }

        /// <summary>
        /// The workers are stopped before the host is disposed, so they end before the server they
        /// send to goes away.
        /// </summary>
        public override void Dispose()
        {
            if (started)
            {
                service.Stop();
            }
            host.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// The settings saved to the database and read back, with MiddlewareUri pointed at the
        /// stand-in, then the services the middleware takes and the middleware built as App does.
        /// The stand-in holds the kiosk's key and name unless the test provisions.
        /// </summary>
        private MiddlewareService.MiddlewareService Build(params string[] settings)
        {
            // Settings are written through one ConfigurationService and read back by a new one, so
            // the service sees the values as loaded from the database.
            var stored = new ConfigurationService.ConfigurationService(Name);
            stored.LoadFromDB();
            stored.SaveToDB("Middleware.MiddlewareUri", host.MiddlewareUri);
            stored.SaveToDB("Middleware.MiddlewareApiKey", ApiKey);
            foreach (var interval in Intervals)
            {
                stored.SaveToDB(interval, "0");
            }
            // settings is read as name/value pairs and must hold an even count; later pairs
            // overwrite the defaults above, so for example an interval of "1" turns that worker
            // on.
            for (int i = 0; i < settings.Length; i += 2)
            {
                stored.SaveToDB(settings[i], settings[i + 1]);
            }
            // Resets the server to accept the kiosk's key and name; tests that need otherwise
            // change these after Build.
            host.Middleware.ApiKey = ApiKey;
            host.Middleware.Name = Name;

            var configuration = new ConfigurationService.ConfigurationService(Name);
            configuration.LoadFromDB();
            var deviceService = new DeviceService.DeviceService();
            deviceService.AddDevice(CastlesTerminal.Factory(configuration, deviceService));
            deviceService.AddDevice(SensorBoard.Factory(configuration, deviceService));
            var tempMonitorService = new TemperatureMonitorService.TemperatureMonitorService(deviceService, configuration);
            var creditHandlerService = new CreditHandlerService(deviceService, configuration);
            creditHandlerService.SetCreditHandlerClient(CreditHandlerClient.Factory(deviceService, creditHandlerService, configuration));
            // The last argument, 5, is the equipment type id sent in provisioning requests, as the
            // first test asserts.
            service = new MiddlewareService.MiddlewareService(deviceService, tempMonitorService, creditHandlerService, configuration, 5);
            return service;
        }

        private void Start()
        {
            service.Start();
            started = true;
        }

        private int Requests(string method, string resource)
        {
            // Counts recorded request lines of the form METHOD
            // /middleware/equipment/KIOSKTEST/resource, for example POST with resource "sales".
            return host.Requests.Count(x => x == method + " /middleware/equipment/" + Name + "/" + resource);
        }

        /// <summary>
        /// Each call saves in its own context, so the rows are committed before the service runs.
        /// </summary>
        private static void Add<T>(Func<EfDbContext, System.Data.Entity.DbSet<T>> set, IEnumerable<T> rows) where T : class
        {
            using (var db = new EfDbContext())
            {
                set(db).AddRange(rows);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// ToList runs inside the using block; returning the bare query would execute it after the
        /// context is disposed.
        /// </summary>
        private static List<T> Read<T>(Func<EfDbContext, IQueryable<T>> query)
        {
            using (var db = new EfDbContext())
            {
                return query(db).ToList();
            }
        }

        #region Provisioning and heartbeat
        [DatabaseFact]
        public void WithNoApiKeyTheKioskProvisionsUntilActivatedThenStoresTheKeyAndNameAndAsksForASoftReboot()
        {
            // An empty key puts the kiosk into provisioning; the heartbeat is also enabled to show
            // that it does not run without a key.
            Build("Middleware.MiddlewareApiKey", "", "Middleware.MiddlewareProvisioning", "1", "Middleware.MiddlewareSendHeartbeat", "1");
            host.Middleware.ApiKey = null;
            host.Middleware.Name = null;
            host.Middleware.Activated = false;
            var softReboot = new ManualResetEventSlim();
            service.SoftReboot += (s, e) => softReboot.Set();
            Start();

            // Until the back office activates it the kiosk shows the activation code and asks again.
            Assert.True(WaitFor(() => service.ActivationCode != null && host.Middleware.ProvisionRequests.Count >= 2));
            // Two or more provision requests show that the kiosk asks again while it is not
            // activated.
            Assert.Equal(host.Middleware.ActivationCode, service.ActivationCode);
            Assert.False(softReboot.IsSet);
            var request = host.Middleware.ProvisionRequests.First();
            Assert.Equal(5, (int)request["equipmentTypeId"]);
            // The tag sent is the MAC address as DeviceService reports it.
            Assert.Equal(new DeviceService.DeviceService().GetMacAddress(), (string)request["tag"]);

            host.Middleware.Activated = true;
            Assert.True(softReboot.Wait(5000));
            // A separate ConfigurationService reads back the key and name to confirm that they
            // were stored.
            var saved = new ConfigurationService.ConfigurationService("OTHER");
            saved.LoadFromDB();
            Assert.Equal(host.Middleware.ApiKey, saved.MiddlewareApiKey);
            Assert.Equal(host.Middleware.Name, saved.Name);
            // Without a key only provisioning runs; the other workers start after the restart.
            Assert.Empty(host.Middleware.Heartbeats);
        }

        [DatabaseFact]
        public void HeartbeatCommandsRaiseTheRebootEventsAndDataSyncPullsProductsAdvertisementsMetadataAndWeather()
        {
            // Three queued commands are expected to come back as Reboot, SoftReboot, and
            // DataSync's ProductUpdate and AdvertisementUpdate, in that order.
            host.Middleware.Products = JArray.Parse(@"[{ ""Code"": ""W"", ""Name"": ""Water"", ""Price"": 1.50 }]");
            host.Middleware.Advertisements = JArray.Parse(@"[{ ""Id"": 7, ""PlacementType"": 5, ""Title"": ""Sale"", ""DataFileGuid"": ""00000000-0000-0000-0000-000000000007"" }]");
            host.Middleware.Weather = JObject.Parse(@"{ ""Temperature"": 21.4, ""Icon"": ""01d"" }");
            host.Middleware.AddCommand("HardReboot");
            host.Middleware.AddCommand("SoftReboot");
            host.Middleware.AddCommand("DataSync");
            Build("Middleware.MiddlewareSendHeartbeat", "1");
            var events = new List<string>();
            service.Reboot += (s, e) => events.Add("Reboot");
            service.SoftReboot += (s, e) => events.Add("SoftReboot");
            service.ProductUpdate += (s, e) => events.Add("ProductUpdate");
            service.AdvertisementUpdate += (s, e) => events.Add("AdvertisementUpdate");
            Start();

            // The test waits on Weather before reading the event list and the tables.
            Assert.True(WaitFor(() => service.Weather != null));
            Assert.Equal(new[] { "Reboot", "SoftReboot", "ProductUpdate", "AdvertisementUpdate" }, events);
            Assert.Equal(21.4m, service.Weather.Temperature);
            Assert.Equal("01d", service.Weather.Icon);
            Assert.Equal("Water", Read(db => db.Products).Single().Name);
            Assert.Equal(7, Read(db => db.Advertisements).Single().Id);
            // Metadata is sent once by its own worker (no thermal probe) and once by DataSync.
            Assert.Equal(2, host.Middleware.Metadata.Count);
            Assert.All(host.Middleware.Heartbeats, x => Assert.Equal(Name, x));
            // LastHeartbeat starts at DateTime.MinValue, so any other value shows that a heartbeat
            // went through.
            Assert.NotEqual(DateTime.MinValue, service.LastHeartbeat);
        }

        [DatabaseFact]
        public void AnUnauthorizedAnswerStopsEveryWorkerAndFlagsTheService()
        {
            // The wrong key makes the server answer 401; the sales worker is enabled so a pending
            // sale would be posted if anything got through.
            Build("Middleware.MiddlewareApiKey", "not-the-key", "Middleware.MiddlewareSendHeartbeat", "1", "Middleware.MiddlewareSendSales", "1");
            Add(db => db.Sales, new[] { new Sale { TransactionId = "S1", TransactionDate = DateTime.Now } });
            Start();

            Assert.True(WaitFor(() => service.Unauthorized));
            // Passes already under way end; then, with 1-second intervals, nothing more is sent.
            Thread.Sleep(500);
            // The count taken after the pause must stay the same over the next 1.5 seconds, longer
            // than the 1-second intervals.
            var requests = host.Requests.Count;
            Thread.Sleep(1500);
            Assert.Equal(requests, host.Requests.Count);
            Assert.Equal(DateTime.MinValue, service.LastHeartbeat);
            // The sale stays unprocessed because its post was refused.
            Assert.Null(Read(db => db.Sales).Single().ProcessedDate);
        }
        #endregion

        #region Products and advertisements
        [DatabaseFact]
        public void ProductsArePulledIntoTheProductsTableByCodeWithTheirBarcodesAndHotButtons()
        {
            // W is matched by Code, so its Id is kept and the local TempLock survives; GONE is not
            // in the pulled list and is deleted.
            Add(db => db.Products, new[] { new Product { Code = "W", Name = "Old water", Price = 1m, TempLock = true }, new Product { Code = "GONE", Name = "Gone" } });
            var keptId = Read(db => db.Products).Single(x => x.Code == "W").Id;
            // HotButton arrives as a JSON string and Barcodes as an array, which is stored
            // comma-joined, so 111 and 222 become "111,222" and an empty array becomes "".
            host.Middleware.Products = JArray.Parse(@"[
                { ""Code"": ""W"", ""Name"": ""Water"", ""Area"": ""Cooler"", ""Price"": 1.50, ""TaxRate1"": 0.05, ""TaxID1"": ""GST"",
                  ""HotButton"": ""{\""ProductId\"":1,\""ShortName\"":\""H2O\"",\""SortOrder\"":2}"", ""Barcodes"": [""111"", ""222""] },
                { ""Code"": ""C"", ""Name"": ""Chips"", ""Price"": 2.25, ""Barcodes"": [] }]");
            Build();
            var updates = 0;
            service.ProductUpdate += (s, e) => updates++;

            // A single direct pass, with no timed workers running.
            service.UpdateProducts();

            var products = Read(db => db.Products.OrderBy(x => x.Code));
            Assert.Equal(new[] { "C", "W" }, products.Select(x => x.Code));
            var water = products[1];
            Assert.Equal(keptId, water.Id);
            Assert.Equal(("Water", "Cooler", 1.50m, 0.05m, "GST", "111,222"), (water.Name, water.Area, water.Price, water.TaxRate1, water.TaxID1, water.Barcodes));
            Assert.Equal("H2O", Newtonsoft.Json.JsonConvert.DeserializeObject<HotButton>(water.HotButton).ShortName);
            Assert.True(water.TempLock);
            Assert.Equal("", products[0].Barcodes);
            Assert.Equal(1, updates);
            Assert.NotEqual(DateTime.MinValue, service.LastProductUpdate);

            // A failed pull changes nothing; an empty list empties the table.
            host.Middleware.Unavailable = true;
            // While the server is unavailable, the table and the update count stay as they were.
            service.UpdateProducts();
            Assert.Equal(2, Read(db => db.Products).Count);
            Assert.Equal(1, updates);
            host.Middleware.Unavailable = false;
            // An empty list is a successful pull, so every product is removed and ProductUpdate
            // fires again.
            host.Middleware.Products = new JArray();
            service.UpdateProducts();
            Assert.Empty(Read(db => db.Products));
            Assert.Equal(2, updates);
        }

        [DatabaseFact]
        public void PullsThatRunAtOnceAddEachProductAndAdvertisementOnce()
        {
            // Four concurrent tasks each pull twenty products and five ads; any duplicate would
            // push the counts above 20 or 5.
            host.Middleware.Products = new JArray(Enumerable.Range(1, 20).Select(i => new JObject { ["Code"] = "P" + i, ["Name"] = "Product " + i }));
            host.Middleware.Advertisements = new JArray(Enumerable.Range(1, 5).Select(i => new JObject { ["Id"] = i, ["PlacementType"] = 2, ["DataFileGuid"] = Guid.NewGuid() }));
            Build();

            // As the first heartbeat's DataSync and the update workers, started together.
            Task.WaitAll(Enumerable.Range(0, 4).Select(i => Task.Run(() => { service.UpdateProducts(); service.UpdateAdvertisements(); })).ToArray());

            Assert.Equal(20, Read(db => db.Products).Count);
            Assert.Equal(5, Read(db => db.Advertisements).Count);
        }

        [DatabaseFact]
        public void AdvertisementsAreSyncedByIdAndTheirMissingMediaDownloadedIntoDataFiles()
        {
            var oldFile = Guid.NewGuid().ToString();
            var file7 = Guid.NewGuid();
            var file9 = Guid.NewGuid();
            // Ad 3 is missing from the server list, and ad 7 points at oldFile, which its new
            // DataFileGuid replaces.
            Add(db => db.DataFiles, new[] { new DataFile { Id = oldFile, Data = new byte[] { 9 }, Created = DateTime.Now, LastAccessed = DateTime.Now } });
            Add(db => db.Advertisements, new[] { new Advertisement { Id = 3, Title = "Gone" }, new Advertisement { Id = 7, Title = "Old", DataFileGuid = oldFile } });
            host.Middleware.Advertisements = JArray.Parse(@"[
                { ""Id"": 7, ""PlacementType"": 5, ""Title"": ""Summer"", ""ScreenSaver"": true, ""EndDate"": ""2030-01-31T00:00:00"", ""DataFileGuid"": """ + file7 + @""", ""LastUpdated"": ""2024-05-01T10:00:00"" },
                { ""Id"": 9, ""PlacementType"": 2, ""Title"": ""Chips"", ""HomeScreen"": true, ""DataFileGuid"": """ + file9 + @""" }]");
            // Only file7 can be fetched now; file9 is added later to show that missing media is
            // fetched on a following pass.
            host.Middleware.AddFile(file7, new byte[] { 1, 2, 3 }, "image/png", "summer.png");
            Build();
            var updates = 0;
            service.AdvertisementUpdate += (s, e) => updates++;
            // Lower bound for the new file's timestamps, set a second back so the comparison holds
            // within the same second.
            var before = DateTime.Now.AddSeconds(-1);

            service.UpdateAdvertisements();

            var ads = Read(db => db.Advertisements.OrderBy(x => x.Id));
            Assert.Equal(new[] { 7, 9 }, ads.Select(x => x.Id));
            // PlacementType 5 is stored as Screensaver and 2 as CarouselImage, and LastUpdated
            // lands in LastUpdatedUtc.
            Assert.Equal((AdvertisementTypes.Screensaver, "Summer", true, new DateTime(2030, 1, 31), file7.ToString(), new DateTime(2024, 5, 1, 10, 0, 0)),
                (ads[0].AdvertisementType, ads[0].Title, ads[0].ScreenSaver, ads[0].EndDate.Value, ads[0].DataFileGuid, ads[0].LastUpdatedUtc));
            Assert.Equal((AdvertisementTypes.CarouselImage, true), (ads[1].AdvertisementType, ads[1].HomeScreen));
            Assert.Equal(1, updates);
            // The replaced file is deleted; the one the stand-in does not hold yet is left for later.
            var file = Read(db => db.DataFiles).Single();
            Assert.Equal(file7.ToString(), file.Id);
            Assert.Equal(new byte[] { 1, 2, 3 }, file.Data);
            Assert.True(file.Created >= before && file.LastAccessed >= before);

            host.Middleware.AddFile(file9, new byte[] { 4 }, "image/png", "chips.png");
            // The second pass fetches file9, while file7 is requested only once across both
            // passes; the update event fires again.
            service.UpdateAdvertisements();
            Assert.Equal(new[] { file7.ToString(), file9.ToString() }.OrderBy(x => x), Read(db => db.DataFiles.Select(x => x.Id)).OrderBy(x => x));
            Assert.Equal(2, updates);
            Assert.Equal(1, host.Requests.Count(x => x.EndsWith("/files/" + file7)));
        }
        #endregion

        #region Posting
        [DatabaseFact]
        public void UnprocessedSalesAndReloadsArePostedInPagesOfTenAndStampedAndAFailedPostWaitsForTheNextPass()
        {
            // The 23 unprocessed sales post in pages of 10, 10 and 3, making three POSTs, and the
            // 12 reloads make two; the sale already marked POSTED is not sent.
            Add(db => db.Sales, Enumerable.Range(1, 23).Select(i => new Sale
            {
                TransactionId = "S" + i,
                TransactionDate = DateTime.Now,
                PaymentTypeId = PaymentType.CASH,
                GrandTotal = i,
                SaleItems = new List<SaleItem> { new SaleItem { ProductCode = "W", ProductName = "Water", Quantity = 2, Price = 1.5m, TaxId1 = "GST" } }
            }));
            Add(db => db.Sales, new[] { new Sale { TransactionId = "POSTED", TransactionDate = DateTime.Now, ProcessedDate = DateTime.Now } });
            Add(db => db.Reloads, Enumerable.Range(1, 12).Select(i => new Reload { TransactionId = "R" + i, TransactionDate = DateTime.Now, ReloadAmount = 10m, PaymentTypeId = PaymentType.CREDIT_CARD, PaymentTransactionId = "P" + i }));
            Build("Middleware.MiddlewareSendSales", "1", "Middleware.MiddlewareSendReloads", "1");
            Start();

            Assert.True(WaitFor(() => Read(db => db.Sales).All(x => x.ProcessedDate != null) && Read(db => db.Reloads).All(x => x.ProcessedDate != null)));
            // Sales arrive in order, S1 to S23.
            Assert.Equal(Enumerable.Range(1, 23).Select(i => "S" + i), host.Middleware.Sales.Select(x => (string)x["TransactionId"]));
            Assert.Equal(3, Requests("POST", "sales"));
            Assert.Equal(2, Requests("POST", "reloads"));
            // Index 22 is S23, whose GrandTotal is 23.
            var sale = host.Middleware.Sales[22];
            Assert.Equal((23m, (int)PaymentType.CASH, "W", 2, "GST"), ((decimal)sale["GrandTotal"], (int)sale["PaymentTypeId"], (string)sale["SaleItems"][0]["ProductCode"], (int)sale["SaleItems"][0]["Quantity"], (string)sale["SaleItems"][0]["TaxID1"]));
            var reload = host.Middleware.Reloads[0];
            Assert.Equal(("R1", 10m, "P1", (int)PaymentType.CREDIT_CARD), ((string)reload["TransactionId"], (decimal)reload["ReloadAmount"], (string)reload["PaymentTransactionId"], (int)reload["PaymentTypeId"]));
            Assert.NotEqual(DateTime.MinValue, service.LastSalePosted);

            // While the server is down, the new sale's post fails and the sale stays unprocessed;
            // once the server is back, a later pass posts it and brings the server's count to 24.
            host.Middleware.Unavailable = true;
            Add(db => db.Sales, new[] { new Sale { TransactionId = "LATE", TransactionDate = DateTime.Now } });
            // Waiting for a fourth sales POST confirms that the failed attempt happened before
            // ProcessedDate is checked.
            Assert.True(WaitFor(() => Requests("POST", "sales") >= 4));
            Assert.Null(Read(db => db.Sales.Where(x => x.TransactionId == "LATE")).Single().ProcessedDate);
            host.Middleware.Unavailable = false;
            Assert.True(WaitFor(() => Read(db => db.Sales.Where(x => x.TransactionId == "LATE")).Single().ProcessedDate != null));
            Assert.Equal(24, host.Middleware.Sales.Count);
        }

        [DatabaseFact]
        public void MessagesOfEveryPostedTypeAndEventsWithTheirStoredAttachmentsArePostedAndStamped()
        {
            var snapshot = Guid.NewGuid().ToString();
            Add(db => db.DataFiles, new[] { new DataFile { Id = snapshot, Data = new byte[] { 7, 7 }, Created = DateTime.Now, LastAccessed = DateTime.Now } });
            // Seven alerts plus five other message types make twelve messages, which is two POSTs
            // at ten per page; the Events message goes to the events list instead.
            for (int i = 0; i < 7; i++)
            {
                MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "Alert " + i);
            }
            MessageExtension.CreateNew(MessageTypes.EMAIL, "ops@example.com", "Device tests report", "All passed");
            MessageExtension.CreateNew(MessageTypes.Successful_Sales, null, "Sale", null, new Sale { TransactionId = "S1", TransactionDate = DateTime.Now, GrandTotal = 3m, SaleItems = new List<SaleItem> { new SaleItem { ProductCode = "W", Quantity = 2 } } });
            MessageExtension.CreateNew(MessageTypes.Failed_Sales, null, "Declined");
            MessageExtension.CreateNew(MessageTypes.RECEIPTEMAIL, "buyer@example.com", "Receipt", "Total 3.00");
            MessageExtension.CreateNew(MessageTypes.RECEIPTSMS, "5551234567", "Receipt", "Total 3.00");
            // The second snapshot was never stored: the event goes without it.
            MessageExtension.CreateNew(MessageTypes.Events, null, "Door forced", "At night", null, snapshot + "," + Guid.NewGuid());
            Build();

            host.Middleware.Unavailable = true;
            // A failed pass stamps nothing; its request count is kept so that the next pass's two
            // POSTs can be told apart.
            service.PostMessages();
            Assert.All(Read(db => db.Messages), x => Assert.Null(x.ProcessedDate));
            var failedPages = Requests("POST", "messages");

            host.Middleware.Unavailable = false;
            service.PostMessages();
            Assert.All(Read(db => db.Messages), x => Assert.NotNull(x.ProcessedDate));
            Assert.Equal(failedPages + 2, Requests("POST", "messages"));
            var messages = host.Middleware.Messages;
            // Messages are posted in creation order with their type numbers: seven alerts as 1,
            // then 2, 3, 4, 6 and 7 for the other five.
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 1, 2, 3, 4, 6, 7 }, messages.Select(x => (int)x["MessageType"]));
            Assert.Equal(("ops@example.com", "Device tests report", "All passed"), ((string)messages[7]["Recipient"], (string)messages[7]["Subject"], (string)messages[7]["Body"]));
            Assert.Equal(("S1", 3m, 2), ((string)messages[8]["Sale"]["TransactionId"], (decimal)messages[8]["Sale"]["GrandTotal"], (int)messages[8]["Sale"]["SaleItems"][0]["Quantity"]));
            var posted = host.Middleware.Events.Single();
            Assert.Equal(("Door forced", "At night"), ((string)posted["Subject"], (string)posted["Body"]));
            // Only the stored snapshot is attached, with its bytes sent as Base64.
            var attachment = (JObject)((JArray)posted["Attachments"]).Single();
            Assert.Equal(snapshot, (string)attachment["DataFileGuid"]);
            Assert.Equal(new byte[] { 7, 7 }, Convert.FromBase64String((string)attachment["Data"]));

            // A repeat pass sends nothing, since every message now has a ProcessedDate.
            service.PostMessages();
            Assert.Equal(12, host.Middleware.Messages.Count);
            Assert.Single(host.Middleware.Events);
        }

        [DatabaseFact]
        public void ACollectionStampsTheUncollectedBillsWhichArePostedCountedByDenomination()
        {
            // Four uncollected bills, three 5s and one 20; the already processed 1 bill is not
            // part of the collection.
            Add(db => db.Bills, new[] { 5m, 20m, 5m, 5m }.Select(x => new Bill { Denomination = x, AcceptedDate = DateTime.Now }));
            Add(db => db.Bills, new[] { new Bill { Denomination = 1m, AcceptedDate = DateTime.Now, ProcessedDate = DateTime.Now } });
            Build("Middleware.MiddlewareSendCollections", "1");
            iMiddlewareService operatorMenu = service;

            // PostCollection stamps the bills with one CollectionDate and records it as the last
            // collection; the worker posts them later.
            operatorMenu.PostCollection();

            var bills = Read(db => db.Bills);
            // The read order is taken to follow insertion, so the first four are the uncollected
            // bills and bills[4] is the processed one.
            var stamp = bills[0].CollectionDate.Value;
            Assert.All(bills.Take(4), x => Assert.Equal(stamp, x.CollectionDate));
            Assert.Null(bills[4].CollectionDate);
            Assert.Equal(stamp, MiddlewareServceExtension.GetLastCollection());

            Start();
            Assert.True(WaitFor(() => Read(db => db.Bills).All(x => x.ProcessedDate != null)));
            var collection = host.Middleware.Collections.Single();
            // The collection's TransactionId is the stamp in Unix seconds, and denominations are
            // counted: 5 three times and 20 once.
            Assert.Equal(new DateTimeOffset(stamp).ToUnixTimeSeconds().ToString(), (string)collection["TransactionId"]);
            Assert.Equal(new Dictionary<decimal, int> { { 5m, 3 }, { 20m, 1 } }, collection["Denominations"].ToDictionary(x => (decimal)x["Denomination"], x => (int)x["Quantity"]));
            Assert.NotEqual(DateTime.MinValue, operatorMenu.LastCollectionPosted);

            // Nothing left to collect: no new stamp and nothing more posted.
            operatorMenu.PostCollection();
            // The stamp is unchanged and no second collection is posted.
            Assert.Equal(stamp, MiddlewareServceExtension.GetLastCollection());
            Assert.Single(host.Middleware.Collections);
        }
        #endregion

        [Fact]
        public void TheClientRaisesUnauthorizedOnlyForA401AndReturnsFailureWithoutThrowing()
        {
            // The client is used on its own, without the service; the server accepts only ApiKey.
            host.Middleware.ApiKey = ApiKey;
            var unauthorized = 0;
            var wrongKey = new MiddlewareClient(host.MiddlewareUri, "wrong");
            wrongKey.Unauthorized += (s, e) => unauthorized++;
            Assert.Null(wrongKey.GetProducts(Name));
            Assert.False(wrongKey.Heartbeat(Name, out string payload));
            // Each 401 raises Unauthorized once, two calls giving two events, and each failure
            // comes back as null or false.
            Assert.Equal(2, unauthorized);

            var client = new MiddlewareClient(host.MiddlewareUri, ApiKey);
            client.Unauthorized += (s, e) => unauthorized++;
            // No weather held (404), back office down (503), no server, no usable address.
            Assert.Null(client.GetWeather(Name));
            host.Middleware.Unavailable = true;
            Assert.False(client.PostSales(Name, new List<SaleDTO>()));
            // Disposing the host leaves no server at the address.
            host.Dispose();
            Assert.Null(client.GetAdvertisements(Name));
            Assert.False(new MiddlewareClient("not a uri", ApiKey).MetadataUpdate(Name, new MetadataDTO()));
            // None of the 404, 503, connection or address failures raises Unauthorized, so the
            // count stays at 2 and no call throws.
            Assert.Equal(2, unauthorized);
        }
    }
}
