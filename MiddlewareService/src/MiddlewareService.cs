/*
 * Keeps a kiosk in step with a remote back office through MiddlewareClient. Start launches one
 * long-running loop per configured job; each loop sleeps on a shared cancellation token between
 * passes, and Stop cancels them all. Pull jobs for products, adverts and their data files, weather
 * and metadata rewrite local EfDbContext tables or properties and raise events. Push jobs read
 * rows whose ProcessedDate is null, post them in pages or groups, and stamp ProcessedDate only
 * after the client reports success. Heartbeat replies can carry commands that trigger reboots or
 * an immediate data sync. Without an API key only a provisioning loop runs, and an authorization
 * failure stops everything for 24 hours before restarting.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using System.Collections.Generic;
using Newtonsoft.Json;
using TemperatureMonitorService;
using DeviceService;
using Kiosk.Database;
using CreditHandler;
using Kiosk.Configuration;
using DeviceService.Devices;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MiddlewareService
{
    /// <summary>
    /// One instance serves every worker thread, so cts, client and the timestamp properties are
    /// read and written from several threads. UpdateProducts and UpdateAdvertisements are
    /// synchronized on the instance itself.
    /// </summary>
    public class MiddlewareService : iMiddlewareService
    {
        #region Events
        /// <summary>
        /// Raised on the pulling thread once product deletions, additions and edits have been
        /// saved.
        /// </summary>
        public event EventHandler ProductUpdate;
        /// <summary>
        /// Raised after advert rows are saved but before their data files are downloaded.
        /// </summary>
        public event EventHandler AdvertisementUpdate;
        /// <summary>
        /// Raised only by a HardReboot heartbeat command; the service takes no other action for it.
        /// </summary>
        public event EventHandler Reboot;
        /// <summary>
        /// Raised by a SoftReboot heartbeat command and after provisioning saves a new API key and
        /// name.
        /// </summary>
        public event EventHandler SoftReboot;
        #endregion
        #region Properties
        /// <summary>
        /// Set to true by Client_Unauthorized after the workers are stopped; Start sets it back to
        /// false.
        /// </summary>
        public bool Unauthorized { get; set; }
        /// <summary>
        /// Overwritten by every non-null provisioning response, including responses that carry no
        /// API key yet.
        /// </summary>
        public string ActivationCode { get; set; }
        /// <summary>
        /// Local time of the last main heartbeat the client reported as successful; failures leave
        /// it unchanged.
        /// </summary>
        public DateTime LastHeartbeat { get; set; }
        /// <summary>
        /// Set only after a non-null product list has been saved and ProductUpdate raised.
        /// </summary>
        public DateTime LastProductUpdate { get; private set; }
        /// <summary>
        /// Starts from MiddlewareServceExtension.GetLastCollection rather than MinValue;
        /// PostCollection replaces it with the timestamp it stamps onto bills.
        /// </summary>
        public DateTime LastCollection { get; private set; }
        /// <summary>
        /// Set each time the back office accepts one collection group.
        /// </summary>
        public DateTime LastCollectionPosted { get; private set; }
        /// <summary>
        /// Set whenever a sales page is about to be posted, whether or not the post then succeeds.
        /// </summary>
        public DateTime LastSalePosted { get; private set; }
        public DateTime LastLocationUpdate { get; private set; }
        public DateTime LastAdvertisementUpdate { get; private set; }
        public DateTime LastConfigurationUpdate { get; private set; }
        /// <summary>
        /// Last weather result that was not null; a failed fetch keeps the previous value.
        /// </summary>
        public WeatherDTO Weather { get; set; }
        #endregion
        #region Class Variables
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Protected, so a derived class can supply another scheduler. With LongRunning, the
        /// default scheduler gives each loop its own thread, which suits loops that block in
        /// WaitOne.
        /// </summary>
        protected TaskScheduler scheduler = TaskScheduler.Default;
        private const string SERVICE_NAME = "Middleware Service";
        /// <summary>
        /// Shared by every worker loop. Start replaces it and Stop cancels it. Each loop checks it
        /// before a pass and waits on its WaitHandle between passes, so cancellation also cuts a
        /// wait short.
        /// </summary>
        private CancellationTokenSource cts;
        private Task heartbeatsWorker;
        private Task salesWorker;
        private Task reloadsWorker;
        private Task collectionsWorker;
        private Task alertsWorker;
        private Task updateProductsWorker;
        private Task updateAdvertisementWorker;
        private Task updateWeatherWorker;
        private Task updateMetadataWorker;
        private Task provisioningWorker;
        /// <summary>
        /// Equipment name from configuration; it is passed to the client calls to identify this
        /// kiosk.
        /// </summary>
        private string name;
        /// <summary>
        /// Filled from the device service's MAC address; sent as the provisioning tag and as the
        /// metadata MacAddress and Tag.
        /// </summary>
        private string serialNumber;
        /// <summary>
        /// String form of the numeric ID, so a missing install (0) is sent as "0".
        /// </summary>
        private string teamViewerId;
        private string uri;
        private string apiKey;
        private int equipmentTypeId;
        /// <summary>
        /// Built once in the constructor. Its Unauthorized event is subscribed in Start and
        /// unsubscribed in Stop.
        /// </summary>
        private MiddlewareClient client;
        private TemperatureMonitorService.iTemperatureMonitorService temperatureMonitorService;
        private iDeviceService deviceService;
        private iCreditHandlerService creditHandlerService;
        /// <summary>
        /// Source of the worker intervals read at each Start; provisioning writes the new key and
        /// name into it.
        /// </summary>
        private KioskConfiguration configuration;
        /// <summary>
        /// A null board or a MockSensorBoard means no thermal probe: temperatures are left out of
        /// metadata and the metadata loop may end.
        /// </summary>
        private iSensorBoard sensorBoard;
        /// <summary>
        /// Once true it stays true for the instance's life, so a metadata loop launched by a later
        /// Start exits at once.
        /// </summary>
        private bool metadataSent;
        #endregion
        /// <summary>
        /// Reads identity and connection settings once. The client is built here from the
        /// configured URI and key, so later configuration changes don't reach it. The device
        /// service must already answer GetMacAddress and GetTeamViewerId.
        /// </summary>
        public MiddlewareService(iDeviceService deviceService, iTemperatureMonitorService tempMonitorService, 
            iCreditHandlerService creditHandlerService, KioskConfiguration configuration, int equipmentTypeId)
        {
            this.configuration = configuration;

            this.temperatureMonitorService = tempMonitorService;
            this.creditHandlerService = creditHandlerService;
            this.equipmentTypeId = equipmentTypeId;
            this.name = configuration.Name;
            this.apiKey = configuration.MiddlewareApiKey;
            this.uri = configuration.MiddlewareUri;

            this.deviceService = deviceService;

            this.serialNumber = deviceService.GetMacAddress();
            var tvId = deviceService.GetTeamViewerId();
            this.teamViewerId = tvId.ToString();

            this.client = new MiddlewareClient(this.uri, this.apiKey);

            this.Unauthorized = false;
            this.LastHeartbeat = DateTime.MinValue;
            this.LastProductUpdate = DateTime.MinValue;
            this.LastLocationUpdate = DateTime.MinValue;
            this.LastCollectionPosted = DateTime.MinValue;
            this.LastCollection = MiddlewareServceExtension.GetLastCollection();
            this.LastSalePosted = DateTime.MinValue;
            this.LastLocationUpdate = DateTime.MinValue;
            this.LastAdvertisementUpdate = DateTime.MinValue;
            this.LastConfigurationUpdate = DateTime.MinValue;

            // An ID of 0 is logged as Not Installed; any other value is logged with a grouped
            // custom numeric format.
            var tvIdString = tvId == 0 ? "Not Installed" : tvId.ToString("# 000 000 000");
            logger.Info(string.Format("{0} - Equpment Name :{1} Uri :{2} Userame:{3} API Key Set: {4} SerialNumber :{5} TVID: {6}",
                SERVICE_NAME, this.name, this.uri, this.name, !string.IsNullOrEmpty(this.apiKey), this.serialNumber, tvIdString));
        }

        /// <summary>
        /// Handles the client's Unauthorized event. It stops all workers, marks the service
        /// unauthorized, and schedules a restart on a task that sleeps 24 hours. A manual Start
        /// during that time clears Unauthorized, and the sleeping task still calls Start when it
        /// wakes.
        /// </summary>
        private void Client_Unauthorized(object sender, EventArgs e)
        {
            logger.Error("MiddlewareClient reports authorization failure, suspending Middleware Service");
            Stop();
            this.Unauthorized = true;
            Task.Factory.StartNew(() =>{
                // Thread.Sleep blocks a thread for the whole day. It is not tied to the token, so
                // Stop does not cancel the pending restart.
                Thread.Sleep(new TimeSpan(24, 0, 0));
                Start();
            });
        }

        /// <summary>
        /// Creates a fresh token source before launching workers, because StartMiddlewareWorker
        /// uses cts.Token. The handler is added on every Start and removed only by Stop, so Start
        /// and Stop must alternate to avoid duplicate handlers.
        /// </summary>
        public void Start()
        {
            logger.Info("Middleware Service - Starting Service");
            this.cts = new CancellationTokenSource();
            this.Unauthorized = false;

            this.client.Unauthorized += Client_Unauthorized;

            // Looked up again on every Start; metadata uses it to decide whether temperatures are
            // sent and whether its loop ends.
            this.sensorBoard = this.deviceService.GetDevice<iSensorBoard>();

            // Without an API key only provisioning runs, and it keeps polling until Stop.
            if (string.IsNullOrEmpty(this.apiKey))
            {
                // Provisioning also takes its interval from configuration, so a value of 0 leaves
                // an unkeyed kiosk with no worker running at all.
                StartMiddlewareWorker("Provisioning", this.provisioningWorker, (int)this.configuration.MiddlewareProvisioning, this.RunProvision);
            }
            else
            {
                // Each interval is in seconds from configuration, and 0 disables that job. For
                // example, a MiddlewareSendHeartbeat of 60 becomes a one-minute TimeSpan.
                StartMiddlewareWorker("Heartbeat", this.heartbeatsWorker, (int)this.configuration.MiddlewareSendHeartbeat, this.RunHeartbeat);
                StartMiddlewareWorker("Update Products", this.updateProductsWorker, (int)this.configuration.MiddlewareUpdateProducts, this.RunUpdateProducts);
                StartMiddlewareWorker("Update Weather", this.updateWeatherWorker, (int)this.configuration.MiddlewareUpdateLocation, this.RunUpdateWeather);
                StartMiddlewareWorker("Post Sales", this.salesWorker, (int)this.configuration.MiddlewareSendSales, this.RunSales);
                StartMiddlewareWorker("Post Collections", this.collectionsWorker, (int)this.configuration.MiddlewareSendCollections, this.RunPostCollections);
                StartMiddlewareWorker("Post Messages", this.alertsWorker, (int)this.configuration.MiddlewareSendMessages, this.RunPostMessages);
                StartMiddlewareWorker("Update Advertisements", this.updateAdvertisementWorker, (int)this.configuration.MiddlewareUpdateAdvertisements, this.RunUpdateUpdateAdvertisements);
                StartMiddlewareWorker("Post Reloads", this.reloadsWorker, (int)this.configuration.MiddlewareSendReloads, this.RunReloads);
                // Metadata uses a fixed 600-second interval, so configuration cannot disable it.
                StartMiddlewareWorker("Update Metadata", this.updateMetadataWorker, 600, this.RunUpdateMetadata);
            }
        }

        /// <summary>
        /// Cancels the shared token, so each loop finishes its current pass, leaves its wait early
        /// and exits. Nothing waits for the tasks to end, so work may still be running when Stop
        /// returns. A Start must come first, because cts is created there.
        /// </summary>
        public void Stop()
        {
            this.client.Unauthorized -= Client_Unauthorized;
            logger.Info("Middleware Service - Stopping Service");
            this.cts.Cancel();
        }


        /// <summary>
        /// Runs action on a long-running task with the interval converted from seconds. An interval
        /// of 0 only logs a warning and starts nothing.
        /// </summary>
        private void StartMiddlewareWorker(string name, Task task, int interval, Action<TimeSpan> action)
        {
            if (interval != 0)
            {
                logger.Info(string.Format("{0} - Starting {1} Interval ({2} Seconds) from Configuration file",SERVICE_NAME, name, interval));
                // Because the token is passed to StartNew, an already-cancelled token prevents the
                // task from starting. After that, the action stops only by checking cts itself.
                task = Task.Factory.StartNew(() => action(new TimeSpan(0, 0, interval)), this.cts.Token, TaskCreationOptions.LongRunning, scheduler);
            } 
            else
            {
                logger.Warn("Middleware Service - Disabling " + name + " - Interval set to 0");
            }
        }
        #region Heartbeat Task
        /// <summary>
        /// Each pass posts a heartbeat for the equipment name and acts on any command in the reply.
        /// If a UPT1000 card terminal is present and online, it then posts a second heartbeat for
        /// it, and finally waits for the interval. Commands run on this worker thread, so a
        /// DataSync delays the next heartbeat until all its pulls finish.
        /// </summary>
        public void RunHeartbeat(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                // payload is the body returned with the heartbeat; it is only examined when the
                // heartbeat succeeded.
                var heartbeatResult = this.client.Heartbeat(this.name, out string payload);
                
                if (!heartbeatResult)
                {
                    logger.Error("Middleware Service - PostHeartbeat - Error encountered Sending Heartbeat to Kiosk Middleware");
                }
                else
                {
                    // An empty payload means there is no command; the heartbeat still counts as
                    // successful.
                    if (!string.IsNullOrEmpty(payload))
                    {
                        logger.Info("Heartbeat contained payload: " + payload);
                        try
                        {
                            // The payload must be a flat JSON object of string values, such as
                            // {"Command":"DataSync"}. Other shapes, or a literal null, throw and
                            // are logged by the catch below. Keys other than Command are ignored.
                            var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(payload);
                            if (values.ContainsKey("Command"))
                            {
                                switch(values["Command"])
                                {
                                    case "HardReboot":
                                        // Handlers are optional; with none attached the command is
                                        // dropped without a log entry.
                                        if (this.Reboot != null)
                                        {
                                            this.Reboot(this, EventArgs.Empty);
                                        }
                                        break;
                                    case "SoftReboot":
                                        if (this.SoftReboot != null)
                                        {
                                            this.SoftReboot(this, EventArgs.Empty);
                                        }
                                        break;
                                    // Runs the same pulls as the workers, in this order, on this
                                    // thread. UpdateProducts and UpdateAdvertisements are
                                    // synchronized, so they wait if their worker is already
                                    // mid-pull.
                                    case "DataSync":
                                        this.UpdateProducts();
                                        this.UpdateAdvertisements();
                                        this.UpdateMetadata();
                                        // A null weather result keeps the previous value instead
                                        // of clearing it.
                                        this.Weather = this.UpdateWeather() ?? this.Weather;
                                        break;
                                    case "ResetTerminal":
                                        this.RebootTerminal();
                                        break;
                                    default:
                                        // Unknown commands are logged and ignored; the heartbeat
                                        // itself still counts as sent.
                                        logger.Error("Unknown command " + values["Command"] + " received");
                                        break;

                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "An unhandled exception occurred while attempting to process Heartbeat Command");
                        }
                    }
                    logger.Info("Middleware Service - PostHeartbeat - Successfully sent Heartbeat to Middleware");

                    // Only the main heartbeat updates this; the terminal heartbeat below does not.
                    this.LastHeartbeat = DateTime.Now;
                }

                // Send additional UPT1000 heartbeat
                if (this.deviceService.GetDevice<iCastlesTerminal>() is UPT1000)
                {
                    // The terminal reports under its own serial number and IP address through
                    // another Heartbeat overload, and only while it is not Offline.
                    var upt1000 = (UPT1000)this.deviceService.GetDevice<iCastlesTerminal>();
                    if (!upt1000.Offline)
                    {
                        if (!this.client.Heartbeat(upt1000.SerialNumber, upt1000.IpAddress))
                        {
                            logger.Error("Middleware Service - PostHeartbeat - Error encountered Sending Heartbeat to Kiosk Middleware");
                        }
                        else
                        {
                            logger.Info("Middleware Service - PostHeartbeat - Successfully sent Heartbeat to Middleware");
                        }
                    }
                }
                // WaitOne returns early when the token is cancelled, so Stop doesn't wait out a
                // full interval; the loop condition then ends the worker.
                this.cts.Token.WaitHandle.WaitOne(interval);
            }
        }
        #endregion
        #region Reboot Terminal
        /// <summary>
        /// Reboots whichever payment devices are present: the credit handler's CastlesPay client
        /// and an IngenicoUC285 stripe reader. Other device types are left alone, and having
        /// neither does nothing.
        /// </summary>
        public void RebootTerminal()
        {
            if (this.creditHandlerService.Client is CreditHandler.CastlesPay )
            {
                ((CreditHandler.CastlesPay)this.creditHandlerService.Client).RebootTerminal();
            }

            var idReader = this.deviceService.GetDevice<iMagneticStripeReader>();
            if (idReader is IngenicoUC285)
            {
                ((IngenicoUC285)idReader).RebootTerminal();
            }
        }
        #endregion
        #region Update Metadata
        /// <summary>
        /// With a real sensor board, metadata is sent every interval so temperatures stay current.
        /// With no board or a MockSensorBoard, the first success sets metadataSent and the loop
        /// ends. Failures are retried after the interval.
        /// </summary>
        public void RunUpdateMetadata(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested && !this.metadataSent)
            {
                var updateSuccess = UpdateMetadata();

                if (!updateSuccess) {
                    logger.Error("Middleware Service - PostMetadata - Error encountered Sending metadata to Middleware");
                } else {
                    logger.Info("Middleware Service - PostMetadata - Successfully sent metadata to Middleware");
                    if (this.sensorBoard == null || this.sensorBoard is MockSensorBoard)
                    {
                        this.metadataSent = true;
                        logger.Info("Middleware Service - PostMetadata - No thermal probe present, exiting worker task");
                    }
                }
                
                this.cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Builds a MetadataDTO, posts it and returns the client's result. Any exception, including
        /// one raised while reading temperatures, is logged and the method returns false.
        /// </summary>
        public bool UpdateMetadata()
        {
            bool retVal = false;
            try
            {
                var metadata = new MetadataDTO();
                metadata.TeamViewerId = this.teamViewerId;
                // MacAddress and Tag both carry the serial number, which is the MAC address read
                // at construction.
                metadata.MacAddress = metadata.Tag = this.serialNumber;
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Formatted as Major.Minor.Build.Revision of the executing assembly, e.g. 1.2.3.4.
                metadata.Version = string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);

                if (this.sensorBoard != null && !(this.sensorBoard is MockSensorBoard))
                {
                    // Temperatures travel as a JSON string inside the DTO, and only when a real
                    // sensor board is present.
                    metadata.Temperatures = JsonConvert.SerializeObject(this.temperatureMonitorService.GetTemperatures());
                }

                retVal = this.client.MetadataUpdate(this.name, metadata);
            }
            catch(Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred");
            }

            return retVal;
        }
        #endregion
        #region Provisioning
        /// <summary>
        /// Polls the back office with the equipment type, TeamViewer ID and serial number. Each
        /// non-null response updates ActivationCode. Once a response carries an API key, the key
        /// and name are saved to configuration and SoftReboot is raised. This instance's apiKey
        /// field and client keep their startup values, and the loop keeps polling until Stop.
        /// </summary>
        public void RunProvision(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                var request = new ProvisionRequestDTO();
                request.equipmentTypeId = this.equipmentTypeId;
                request.teamViewerId = this.teamViewerId;
                request.tag = this.serialNumber;
                var response = this.client.PostProvision(request);
                if (response != null)
                {
                    this.ActivationCode = response.activationCode;
                    if (!string.IsNullOrEmpty(response.apiKey))
                    {
                        //save the api key to configuration settings
                        this.configuration.UpsertSetting("Middleware.MiddlewareApiKey", response.apiKey);
                        // The name comes from the same response, so configuration holds the
                        // equipment name the back office assigned along with the key.
                        this.configuration.UpsertSetting("Name", response.name);
                        // Saved before SoftReboot is raised, so handlers of that event find both
                        // settings already written.
                        this.configuration.SaveToDB();

                        if (this.SoftReboot != null)
                        {
                            this.SoftReboot(this, EventArgs.Empty);
                        }
                    }
                }
                else
                {
                    // A null response is only logged; the loop asks again after the interval.
                    logger.Error("Middleware Service - PostProvision - Error encountered getting provisioning from Middleware");
                }
                this.cts.Token.WaitHandle.WaitOne( interval);
            }
        }
        #endregion
        #region Products Task
        /// <summary>
        /// Calls UpdateProducts every interval. UpdateProducts catches its own errors, so the loop
        /// survives a failed pull.
        /// </summary>
        public void RunUpdateProducts(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                this.UpdateProducts();
                this.cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Replaces the local product table with the back office list, matched by Code. A null list
        /// means the fetch failed and nothing changes; an empty list removes every local product.
        /// One pull runs at a time, so a heartbeat's DataSync and the products worker do not both
        /// add the same new products.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateProducts()
        {
            try
            {
                using (var db = new EfDbContext())
                {
                    var products = this.client.GetProducts(this.name);
                    if (products != null)
                    {
                        logger.Info(string.Format("{0} - GetProducts - There are {1} Products returned from Middleware",
                            MiddlewareService.SERVICE_NAME, products.Count));

                        // Loaded in full, so matching by Code happens in memory against tracked
                        // entities whose edits are written by SaveChanges below.
                        var existingProducts = db.Products.Select(p => p).ToList();

                        if (products.Any())
                        {
                            // Remove the ones that aren't in the new collection
                            var productsToRemove = existingProducts.Where(x => !products.Select(y => y.Code).ToList().Contains(x.Code)).ToList();
                            // Local products whose Code is missing from the import are deleted.
                            // For example, local A, B, C against incoming B, C, D deletes A,
                            // updates B and C, and adds D.
                            db.Products.RemoveRange(productsToRemove);

                            foreach (var importProduct in products)
                            {
                                // If several local rows share a Code, only the first one found is
                                // updated.
                                var localProduct = existingProducts.Where(p => p.Code == importProduct.Code).FirstOrDefault();

                                // A new Code gets a fresh row; the comparisons below then copy
                                // every imported field that differs from the new row's defaults.
                                if (localProduct == null)
                                {
                                    localProduct = new Product { Code = importProduct.Code };
                                    db.Products.Add(localProduct);
                                }

                                if (localProduct.Name != importProduct.Name)
                                {
                                    localProduct.Name = importProduct.Name;
                                }
                                if (localProduct.Area != importProduct.Area)
                                {
                                    localProduct.Area = importProduct.Area;
                                }
                                if (localProduct.Deposit != importProduct.Deposit)
                                {
                                    localProduct.Deposit = importProduct.Deposit;
                                }
                                if (localProduct.Discount != importProduct.Discount)
                                {
                                    localProduct.Discount = importProduct.Discount;
                                }
                                if (localProduct.Fee != importProduct.Fee)
                                {
                                    localProduct.Fee = importProduct.Fee;
                                }
                                if (localProduct.Price != importProduct.Price)
                                {
                                    localProduct.Price = importProduct.Price;
                                }
                                if (localProduct.TaxRate1 != importProduct.TaxRate1)
                                {
                                    localProduct.TaxRate1 = importProduct.TaxRate1;
                                }
                                if (localProduct.TaxID1 != importProduct.TaxID1)
                                {
                                    localProduct.TaxID1 = importProduct.TaxID1;
                                }
                                if (localProduct.TaxRate2 != importProduct.TaxRate2)
                                {
                                    localProduct.TaxRate2 = importProduct.TaxRate2;
                                }
                                if (localProduct.TaxID2 != importProduct.TaxID2)
                                {
                                    localProduct.TaxID2 = importProduct.TaxID2;
                                }
                                if (localProduct.TaxRate3 != importProduct.TaxRate3)
                                {
                                    localProduct.TaxRate3 = importProduct.TaxRate3;
                                }
                                if (localProduct.TaxID3 != importProduct.TaxID3)
                                {
                                    localProduct.TaxID3 = importProduct.TaxID3;
                                }
                                if (localProduct.TaxRate4 != importProduct.TaxRate4)
                                {
                                    localProduct.TaxRate4 = importProduct.TaxRate4;
                                }
                                if (localProduct.TaxID4 != importProduct.TaxID4)
                                {
                                    localProduct.TaxID4 = importProduct.TaxID4;
                                }
                                if (localProduct.HotButton != importProduct.HotButton)
                                {
                                    localProduct.HotButton = importProduct.HotButton;
                                }
                                // Barcodes are stored as one comma-joined string, so ["123","456"]
                                // becomes "123,456". A null or empty list becomes the empty
                                // string.
                                var productBarcodes = string.Empty;
                                if (importProduct.Barcodes != null && importProduct.Barcodes.Any())
                                {
                                    productBarcodes = string.Join(",", importProduct.Barcodes);
                                }
                                if (localProduct.Barcodes != productBarcodes)
                                {
                                    localProduct.Barcodes = productBarcodes;
                                }
                            }
                        }
                        else
                        {
                            db.Products.RemoveRange(existingProducts);
                        }
                        // Deletes, additions and edits are saved in one call before listeners are
                        // told, and LastProductUpdate is set only after both.
                        db.SaveChanges();
                        if (this.ProductUpdate != null)
                        {
                            this.ProductUpdate(this, EventArgs.Empty);
                        }
                        this.LastProductUpdate = DateTime.Now;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "MiddlewareService - RunUpdateProducts: An unhandled error has occurred");
            }
        }
        #endregion
        #region Displayograms Task
        /// <summary>
        /// Syncs displayograms keyed by Days, StartTime and EndTime, and their selections keyed by
        /// Row and Position. Unlike products, a null or empty list changes nothing. Each matched
        /// local entry is taken off a working list, so whatever remains afterwards is deleted as
        /// orphaned.
        /// </summary>
        public void UpdateDisplayograms()
        {
            try
            {
                using (var db = new EfDbContext())
                {
                    var changes = this.client.GetDisplayograms(this.name);
                    if (changes != null && changes.Any())
                    {
                        logger.Info(string.Format("There are {0} displayograms returned from Middleware", changes.Count));

                        // Selections are loaded eagerly, so each displayogram's Selections can be
                        // compared and edited in memory.
                        var existingDisplayograms = db.Displayograms.Include("Selections").ToList();

                        logger.Info(string.Format("There are {0} displayograms returned from local database", existingDisplayograms.Count));

                        foreach (var displayogram in changes)
                        {
                            var updateDisplayogram = existingDisplayograms.Where(x => x.Days == displayogram.Days && x.StartTime == displayogram.StartTime && x.EndTime == displayogram.EndTime).FirstOrDefault();

                            if (updateDisplayogram == null)
                            {
                                updateDisplayogram = new Displayogram();
                                updateDisplayogram.Days = displayogram.Days;
                                updateDisplayogram.StartTime = displayogram.StartTime;
                                updateDisplayogram.EndTime = displayogram.EndTime;
                                updateDisplayogram.Default = displayogram.Default;
                                updateDisplayogram.Selections = new List<DisplayogramSelection>();
                                // Incoming selections with a null ProductCode are skipped and
                                // never create rows.
                                displayogram.Selections.Where(x => x.ProductCode != null).ToList().ForEach(x =>
                                {
                                    updateDisplayogram.Selections.Add(new DisplayogramSelection { Row = x.Row, Position = x.Position, ProductCode = x.ProductCode, AlternateName = x.AlternateName });
                                });
                                db.Displayograms.Add(updateDisplayogram);
                            }
                            else
                            {
                                // Taken off the orphan list; whatever is still on it after the
                                // loop is deleted.
                                existingDisplayograms.Remove(updateDisplayogram);

                                if (updateDisplayogram.Default != displayogram.Default)
                                {
                                    updateDisplayogram.Default = displayogram.Default;
                                }

                                // Working copy of the current selections; each one matched by Row
                                // and Position is removed from it. Leftovers are slots the import
                                // no longer has, including slots whose incoming selection has a
                                // null ProductCode.
                                var existingSelections = updateDisplayogram.Selections.ToList();
                                foreach (var selection in displayogram.Selections.Where(x => x.ProductCode != null).ToList())
                                {
                                    var updateSelection = existingSelections.Where(x => x.Row == selection.Row && x.Position == selection.Position).FirstOrDefault();
                                    if (updateSelection == null)
                                    {
                                        updateSelection = new DisplayogramSelection();
                                        updateSelection.Row = selection.Row;
                                        updateSelection.Position = selection.Position;
                                        updateSelection.ProductCode = selection.ProductCode;
                                        updateSelection.AlternateName = selection.AlternateName;
                                        updateDisplayogram.Selections.Add(updateSelection);
                                    }
                                    else
                                    {
                                        existingSelections.Remove(updateSelection);
                                        if (updateSelection.ProductCode != selection.ProductCode)
                                        {
                                            updateSelection.ProductCode = selection.ProductCode;
                                        }
                                        if (updateSelection.AlternateName != selection.AlternateName)
                                        {
                                            updateSelection.AlternateName = selection.AlternateName;
                                        }
                                    }
                                }
                                if (existingSelections.Any())
                                {
                                    logger.Info(string.Format("There are {0} orphaned displayogram selections to be removed from database", existingSelections.Count));
                                    // RemoveRange on the set marks these selection rows for
                                    // deletion at the final save.
                                    db.DisplayogramSelections.RemoveRange(existingSelections);
                                }
                            }
                        }

                        if (existingDisplayograms.Any())
                        {
                            logger.Info(string.Format("There are {0} orphaned displayograms to be removed from database", existingDisplayograms.Count));
                            db.Displayograms.RemoveRange(existingDisplayograms);
                        }
                        // Everything is saved in one call, so an exception earlier in the run is
                        // logged and nothing from that run is stored.
                        db.SaveChanges();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "MiddlewareService - RunUpdatePlanograms: An unhandled error has occurred");
            }
        }
        #endregion
        #region Collections Task

        /// <summary>
        /// Stamps every bill that is neither collected nor processed with one shared
        /// CollectionDate. RunPostCollections later uses that date as its grouping key and
        /// transaction ID. With no such bills, neither LastCollection nor the database changes.
        /// </summary>
        public void PostCollection()
        {
            try
            {
                using (var db = new EfDbContext())
                {
                    var Collections = db.Bills.Where(b => b.CollectionDate == null && b.ProcessedDate == null).ToList();
                    if (Collections.Any()) {
                        // Using one timestamp for the whole batch keeps these bills in a single
                        // group; three bills stamped here post as one collection.
                        this.LastCollection = DateTime.Now;
                        Collections.ForEach(x =>
                        {
                            x.CollectionDate = this.LastCollection;
                        });
                        db.SaveChanges();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Middleware Service DoCollection - An unhandled error has occurred");
            }
        }
        #endregion
        #region Sales Task
        /// <summary>
        /// Each pass loads every unprocessed sale with its items and posts them in pages of 10. A
        /// page is stamped processed only when PostSales succeeds, so a failed page stays pending
        /// for the next pass while later pages still go. An exception ends the pass, but pages
        /// already saved stay processed.
        /// </summary>
        public void RunSales(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    using (var db = new EfDbContext())
                    {
                        var records = db.Sales.Include("SaleItems").Where(s => s.ProcessedDate == null).ToList();

                        var page = new List<Sale>();
                        // pos counts pages. With 25 records, pos 0, 1 and 2 carry 10, 10 and 5
                        // sales, and pos 3 stops because 30 is not below 25. With no records there
                        // are no pages.
                        for (var pos = 0; pos * 10 < records.Count; pos++)
                        {
                            page = records.Skip(pos * 10).Take(10).ToList();
                            if (page.Any())
                            {
                                this.LastSalePosted = DateTime.Now;
                                // DateTimeOffset(DateTime) takes the offset from the value's Kind:
                                // a UTC value gets +00:00, while local or unspecified values get
                                // the machine's local offset.
                                var posts = page.Select(x => new SaleDTO
                                {
                                    TransactionDateOffset = new DateTimeOffset(x.TransactionDate),
                                    TransactionId = x.TransactionId,
                                    TieredPricing = x.TieredPricing,
                                    PaymentTypeId = (int)x.PaymentTypeId,
                                    GrandTotal = x.GrandTotal,
                                    SaleItems = x.SaleItems.Select(y => new SaleItemDTO
                                    {
                                        Deposit = y.Deposit,
                                        Discount = y.Discount,
                                        Fee = y.Fee,
                                        Price = y.Price,
                                        ProductCode = y.ProductCode,
                                        ProductName = y.ProductName,
                                        Quantity = y.Quantity,
                                        Tax1 = y.Tax1,
                                        TaxRate1 = y.TaxRate1,
                                        TaxID1 = y.TaxId1,
                                        Tax2 = y.Tax2,
                                        TaxRate2 = y.TaxRate2,
                                        TaxID2 = y.TaxId2,
                                        Tax3 = y.Tax3,
                                        TaxRate3 = y.TaxRate3,
                                        TaxID3 = y.TaxId3,
                                        Tax4 = y.Tax4,
                                        TaxRate4 = y.TaxRate4,
                                        TaxID4 = y.TaxId4,
                                        ScannedBarcode = y.ScannedBarcode
                                    }).ToList()
                                }).ToList();
                                var success = this.client.PostSales(this.name, posts);

                                if (success)
                                {
                                    page.ForEach(x =>
                                    {
                                        x.ProcessedDate = DateTime.Now;
                                    });
                                    // Saving per page means earlier pages stay processed even if a
                                    // later page fails or throws.
                                    db.SaveChanges();
                                    logger.Info(string.Format("MiddlewareService - Successfully Sent {0} Sales records up to Middleware", posts.Count));
                                }
                                else
                                {
                                    logger.Warn(string.Format("MiddlewareService - Error encountered Sending {0} Sales records to Middleware", posts.Count));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "MiddlewareService - RunSales: An unhandled exception has occured");
                }
                this.cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Uses the same 10-per-page posting and success-only marking as RunSales, for unprocessed
        /// reloads. Unlike sales, it sets no Last timestamp.
        /// </summary>
        public void RunReloads(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    using (var db = new EfDbContext())
                    {
                        var reloads = db.Reloads.Where(s => s.ProcessedDate == null).ToList();

                        var page = new List<Reload>();
                        for (var pos = 0; pos * 10 < reloads.Count; pos++)
                        {
                            page = reloads.Skip(pos * 10).Take(10).ToList();
                            if (page.Any())
                            {
                                var posts = page.Select(x => new ReloadDTO
                                {
                                    TransactionDateOffset = new DateTimeOffset(x.TransactionDate),
                                    TransactionId = x.TransactionId,
                                    ReloadAmount = x.ReloadAmount,
                                    PaymentTransactionId = x.PaymentTransactionId,
                                    PaymentTypeId = (int)x.PaymentTypeId
                                }).ToList();
                                var success = this.client.PostReloads(this.name, posts);

                                if (success)
                                {
                                    page.ForEach(x =>
                                    {
                                        x.ProcessedDate = DateTime.Now;
                                    });
                                    db.SaveChanges();
                                    logger.Info(string.Format("MiddlewareService - Successfully Sent {0} Reload records up to Middleware", posts.Count));
                                }
                                else
                                {
                                    logger.Warn(string.Format("MiddlewareService - Error encountered Sending {0} Reload records to Middleware", posts.Count));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "MiddlewareService - RunReloads: An unhandled exception has occured");
                }
                this.cts.Token.WaitHandle.WaitOne(interval);
            }
        }
        #endregion

        #region POST Cash Collections Task

        /// <summary>
        /// Groups collected but unprocessed bills by CollectionDate and posts one CollectionDTO per
        /// group. Bills stay pending until their group is accepted, so a failed group is retried on
        /// the next pass.
        /// </summary>
        public void RunPostCollections(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    using (var db = new EfDbContext())
                    {
                        // Only bills already stamped by a collection are picked up; uncollected
                        // bills wait here until that happens.
                        var records = db.Bills.Where(s => s.ProcessedDate == null && s.CollectionDate != null).ToList();

                        if (records.Any())
                        {
                            // TransactionId is the collection time in Unix seconds, so a
                            // collection 100 seconds after the epoch gives "100". Denominations
                            // counts bills per value, so bills of 5, 5 and 20 give 5×2 and 20×1.
                            var collections = records.GroupBy(p => p.CollectionDate).Select<IGrouping<DateTime?, Bill>, CollectionDTO>(Collections => new CollectionDTO
                            {
                                CollectionDateOffset = new DateTimeOffset((DateTime)Collections.Key),
                                TransactionId = new DateTimeOffset((DateTime)Collections.Key).ToUnixTimeSeconds().ToString(),
                                Denominations = Collections.GroupBy(denom => denom.Denomination).Select(denomGrp => new CollectionDenominationDTO
                                {
                                    Denomination = denomGrp.Key,
                                    Quantity = denomGrp.Count()
                                }).ToList()
                            }).ToList();

                            foreach (var cashCollection in collections)
                            {
                                var success = this.client.PostCashCollection(this.name, cashCollection);

                                if (success)
                                {
                                    this.LastCollectionPosted = DateTime.Now;
                                    // Bills are matched back by offsets built the same way;
                                    // DateTimeOffset equality compares instants, so exactly this
                                    // group's bills are stamped.
                                    records.Where(x => new DateTimeOffset((DateTime)x.CollectionDate) == cashCollection.CollectionDateOffset).ToList().ForEach(x => x.ProcessedDate = DateTime.Now);
                                    // Saved after each accepted group, so a later failure leaves
                                    // earlier groups processed.
                                    db.SaveChanges();
                                    logger.Info("MiddlewareService - Successfully Sent Cash Collection record (ID: " + cashCollection.TransactionId + ") up to Middleware");
                                }
                                else
                                {
                                    logger.Error("MiddlewareService - Error encountered Sending Cash Collection record (ID: " + cashCollection.TransactionId + ") up to Middleware");
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "MiddlewareService - An unhandled exception has occured while posting Cash Collections");
                }
                this.cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        #endregion

        #region Messages Task
        /// <summary>
        /// Alerts, e-mails, receipts and sale results go in one batch stream and events in a
        /// second, each in pages of 10 marked processed only after the back office accepts that page.
        /// </summary>
        public void PostMessages()
        {
            try
            {
                using (var db = new EfDbContext())
                {
                    var messageTypes = new List<MessageTypes>()
                    {
                        MessageTypes.EQUIPMENTALERT,
                        MessageTypes.EMAIL,
                        MessageTypes.Successful_Sales,
                        MessageTypes.Failed_Sales,
                        MessageTypes.RECEIPTEMAIL,
                        MessageTypes.RECEIPTSMS
                    };
                    // messageTypes is a local list, so Contains becomes part of the query filter.
                    // Events are read separately below.
                    var messages = db.Messages.Where(s => s.ProcessedDate == null && messageTypes.Contains(s.MessageType)).ToList();

                    var page = new List<Message>();
                    // Paged by 10 as for sales; a failed page stays unprocessed and is retried on
                    // the next pass.
                    for (var pos = 0; pos * 10 < messages.Count; pos++)
                    {
                        page = messages.Skip(pos * 10).Take(10).ToList();
                        if (page.Any())
                        {
                            logger.Info(string.Format("Posting {0} messages to the Middleware", page.Count));
                            var posts = new List<MessageDTO>();
                            foreach (var message in page)
                            {
                                var post = new MessageDTO()
                                {
                                    MessageType = message.MessageType,
                                    MessageTimeOffset = new DateTimeOffset(message.MessageTime),
                                    Recipient = message.Receipient,
                                    Subject = message.Subject,
                                    Body = message.Body
                                };
                                // Sale holds a serialized SaleDTO; when present it is deserialized
                                // so it travels as an object rather than a string.
                                if (!string.IsNullOrEmpty(message.Sale))
                                {
                                    post.Sale = JsonConvert.DeserializeObject<SaleDTO>(message.Sale);
                                }
                                posts.Add(post);
                            }

                            var success = this.client.PostMessages(this.name, posts);

                            if (success)
                            {
                                page.ForEach(x =>
                                {
                                    x.ProcessedDate = DateTime.Now;
                                });
                                db.SaveChanges();
                                logger.Info(string.Format("{0} - PostMessages - Successfully Sent {1} message records up to Middleware", 
                                    MiddlewareService.SERVICE_NAME, page.Count));
                            }
                            else
                            {
                                logger.Error(string.Format("{0} - PostMessages - Error encountered Sending {1} message records up to Middleware", 
                                    MiddlewareService.SERVICE_NAME, page.Count));
                            }
                        }
                    }

                    // Events are queried after the message pages have been handled, and they go to
                    // PostEvents together with their attachments.
                    var events = db.Messages.Where(s => s.ProcessedDate == null && s.MessageType == MessageTypes.Events).ToList();
                    var eventPage = new List<Message>();
                    for (var pos = 0; pos * 10 < events.Count; pos++)
                    {
                        eventPage = events.Skip(pos * 10).Take(10).ToList();
                        if (eventPage.Any())
                        {
                            logger.Info(string.Format("Posting {0} events to the Middleware", eventPage.Count));
                            var posts = new List<EventDTO>();
                            foreach (var message in eventPage)
                            {
                                var post = new EventDTO()
                                {
                                    EventTimeOffset = new DateTimeOffset(message.MessageTime),
                                    Subject = message.Subject,
                                    Body = message.Body
                                };
                                if (!string.IsNullOrEmpty(message.Sale))
                                {
                                    post.Sale = JsonConvert.DeserializeObject<SaleDTO>(message.Sale);
                                }
                                if (!string.IsNullOrEmpty(message.Attachments))
                                {
                                    var attachments = new List<DataFileDTO>();
                                    // Attachments are a comma-separated list of data file ids;
                                    // each is loaded from DataFiles and sent with a fixed
                                    // image/jpg type; an id with no stored file is left out.
                                    foreach (var attachment in message.Attachments.Split(','))
                                    {
                                        // One lookup per id, using each id exactly as split with
                                        // no trimming, so "a, b" looks up " b".
                                        var file = db.DataFiles.Where(y => y.Id == attachment).FirstOrDefault();
                                        if (file == null)
                                        {
                                            continue;
                                        }
                                        // Guid.Parse throws for a stored Id that isn't a GUID. The
                                        // outer catch then ends this run and leaves the remaining
                                        // events for the next pass.
                                        attachments.Add(new DataFileDTO
                                        {
                                            Data = file.Data,
                                            DataFileGuid = Guid.Parse(file.Id),
                                            MimeType = "image/jpg",
                                            Filename = file.Id
                                        });
                                    }
                                    // If none of the listed ids has a stored file, an empty array
                                    // is sent.
                                    post.Attachments = attachments.ToArray();
                                }
                                posts.Add(post);
                            }

                            var success = this.client.PostEvents(this.name, posts);

                            if (success)
                            {
                                eventPage.ForEach(x =>
                                {
                                    x.ProcessedDate = DateTime.Now;
                                });
                                db.SaveChanges();
                                logger.Info(string.Format("{0} - PostEvents - Successfully Sent {1} message records up to Middleware",
                                    MiddlewareService.SERVICE_NAME, eventPage.Count));
                            }
                            else
                            {
                                logger.Error(string.Format("{0} - PostEvents - Error encountered Sending {1} message records up to Middleware",
                                    MiddlewareService.SERVICE_NAME, eventPage.Count));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Middleware Service - An unhandled exception has occured while posting Cash Collections");
            }
        }

        /// <summary>
        /// Calls PostMessages every interval; its own catch keeps this loop alive after errors.
        /// </summary>
        public void RunPostMessages(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                this.PostMessages();
                this.cts.Token.WaitHandle.WaitOne(interval);
            }
        }
        #endregion
        #region Location Task
        /// <summary>
        /// Driven by the MiddlewareUpdateLocation interval chosen in Start.
        /// </summary>
        public void RunUpdateWeather(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                var result = this.UpdateWeather();

                if (result != null) 
                {
                    this.Weather = result;
                } else {
                    logger.Error("MiddlewareService RunUpdateWeather - Null Weather Received");
                }
                this.cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Returns null both when the client returns null and when it throws, so callers cannot
        /// tell the two cases apart.
        /// </summary>
        public WeatherDTO UpdateWeather()
        {
            WeatherDTO retVal = null;
            try
            {    
                retVal = this.client.GetWeather(this.name);
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled error has occurred");
            }
            
            return retVal;
        }
        #endregion
        #region Advertisement Task
        /// <summary>
        /// Syncs adverts by Id. A null list is treated as a failed fetch and changes nothing; an
        /// empty list removes every local advert. One pull runs at a time, as for products.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateAdvertisements()
        {
            try
            {
                // Fetched before the context opens, so a null result never touches the database.
                var promos = this.client.GetAdvertisements(this.name);
                if (promos != null)
                {
                    using (var db = new EfDbContext())
                    {
                        // Adverts are matched by Id. The GroupJoin with DefaultIfEmpty below is a
                        // left join, and keeping rows with no match selects local ads absent from
                        // the import. For example, local 1, 2, 3 against incoming 2, 3, 4 removes
                        // 1.
                        var localAds = db.Advertisements.Select(p => p).ToList();

                        // Remove any ads not in the latest update
                        var adsToRemove = localAds
                                .GroupJoin(promos, p => p.Id, ip => ip.Id, (p, gj) => new { p, gj })
                                .SelectMany(e => e.gj.DefaultIfEmpty(),
                                    (d, ip) => new { d.p, ip })
                                .Where(d => d.ip == null)
                                .Select(d => d.p)
                                .ToList();

                        if (adsToRemove.Any())
                        {
                            logger.Info(string.Format("Removing {0} Advertisements", adsToRemove.Count()));
                            // Also dropped from localAds, so the per-advert lookup below only sees
                            // ads that are kept.
                            adsToRemove.ForEach(x => localAds.Remove(x));
                            db.Advertisements.RemoveRange(adsToRemove);
                        }

                        foreach (var importPromo in promos)
                        {
                            var promo = localAds.Where(p => p.Id == importPromo.Id).FirstOrDefault();

                            if (promo == null)
                            {
                                // A new Id gets a fresh row, and the comparisons below fill in its
                                // fields.
                                promo = new Advertisement { Id = importPromo.Id };
                                db.Advertisements.Add(promo);
                            }
                            // The cast accepts any int, including values with no named
                            // AdvertisementTypes member.
                            if ((int)promo.AdvertisementType != importPromo.PlacementType)
                            {
                                promo.AdvertisementType = (AdvertisementTypes)importPromo.PlacementType;
                            }
                            if (promo.Title != importPromo.Title)
                            {
                                promo.Title = importPromo.Title;
                            }
                            if (promo.Description != importPromo.Description)
                            {
                                promo.Description = importPromo.Description;
                            }
                            if (promo.StartDate != importPromo.StartDate)
                            {
                                promo.StartDate = importPromo.StartDate;
                            }
                            if (promo.EndDate != importPromo.EndDate)
                            {
                                promo.EndDate = importPromo.EndDate;
                            }
                            if (promo.ScreenSaver != importPromo.ScreenSaver)
                            {
                                promo.ScreenSaver = importPromo.ScreenSaver;
                            }
                            if (promo.HomeScreen != importPromo.HomeScreen)
                            {
                                promo.HomeScreen = importPromo.HomeScreen;
                            }
                            if (promo.FullScreen != importPromo.FullScreen)
                            {
                                promo.FullScreen = importPromo.FullScreen;
                            }
                            if (promo.ShowTitle != importPromo.ShowTitle)
                            {
                                promo.ShowTitle = importPromo.ShowTitle;
                            }
                            // When the file GUID changes, the stored file for the old GUID is
                            // deleted before the advert points at the new one. The new file is
                            // fetched by GetDataFiles after saving.
                            if (promo.DataFileGuid != importPromo.DataFileGuid.ToString())
                            {
                                var dataFile = db.DataFiles.Where(x => x.Id == promo.DataFileGuid).FirstOrDefault();
                                if (dataFile != null)
                                {
                                    db.DataFiles.Remove(dataFile);
                                }
                                promo.DataFileGuid = importPromo.DataFileGuid.ToString();
                            }
                            if (promo.LastUpdatedUtc != importPromo.LastUpdated)
                            {
                                promo.LastUpdatedUtc = importPromo.LastUpdated;
                            }
                        }

                        // Removals, additions and edits are saved in one call. AdvertisementUpdate
                        // is then raised before GetDataFiles runs, so a listener may see adverts
                        // whose file isn't stored yet.
                        db.SaveChanges();
                        if (this.AdvertisementUpdate != null)
                        {
                            this.AdvertisementUpdate(this, EventArgs.Empty);
                        }
                        logger.Info(string.Format("MiddlewareService UpdateAdvertisements - Saved {0} Advertisements to the Database", promos.Count()));

                        // With no adverts nothing is downloaded. Otherwise every advert's GUID is
                        // passed, and GetDataFiles keeps only those not already stored.
                        if (promos.Any())
                        {
                            this.GetDataFiles(promos.Select(x => x.DataFileGuid.ToString()).ToList());
                        }
                    }
                }
                else
                {
                    logger.Error("MiddlewareService UpdateAdvertisements - Null Advertisement List Received");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "MiddlewareService UpdateAdvertisements - An unhandled Exception has occurred");
            }
        }

        /// <summary>
        /// Calls UpdateAdvertisements every interval; exceptions are caught inside it.
        /// </summary>
        public void RunUpdateUpdateAdvertisements(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                this.UpdateAdvertisements();
                this.cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Downloads and stores the file for each GUID that has no DataFiles row. A null or empty
        /// list does nothing.
        /// </summary>
        public void GetDataFiles(List<string> dataFileGuids)
        {
            if (dataFileGuids != null && dataFileGuids.Any())
            {
                using (var db = new EfDbContext())
                {
                    // Left join of the GUIDs against DataFiles by Id, keeping GUIDs with no match;
                    // given A and B where only B is stored, only A is downloaded. The outer list
                    // is in memory, so the join runs as LINQ to Objects over the DataFiles rows.
                    var joinDataFile = dataFileGuids
                                .GroupJoin(db.DataFiles, g => g, d => d.Id, (g, gj) => new { g, gj })
                                .SelectMany(e => e.gj.DefaultIfEmpty(),
                                    (e, d) => new { e, d })
                                .Where(d => d.d == null)
                                .Select(d => d.e.g)
                                .ToList();
                    foreach (var guid in joinDataFile)
                    {
                        var file = this.client.GetFile(this.name, guid);
                        // A null download is skipped without a log entry and is tried again on the
                        // next call.
                        if (file != null)
                        {
                            logger.Info("MiddlewareService GetDataFiles - Downloaded " + file.DataFileGuid.ToString() + " (" + file.Data.Length.ToString() + " bytes)");
                            db.DataFiles.Add(new DataFile { Id = file.DataFileGuid.ToString(), Data = file.Data, Created = DateTime.Now, LastAccessed = DateTime.Now });
                            // Saved per file, so files downloaded before a later failure are kept.
                            // Exceptions here aren't caught in this method; they reach the caller,
                            // which is UpdateAdvertisements' catch when called from there.
                            db.SaveChanges();
                        }
                    }
                }
            }
        }

        #endregion
    }

}
