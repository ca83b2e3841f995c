/*
 * Starts the kiosk. A named mutex keeps a second instance from running. Configuration is then
 * loaded from file and database, and a language service is chosen and filled. InitServices builds
 * every service and session activity, and StartServices registers the devices and starts
 * everything. ConfigurationService and LanguageService are set once at startup and shared by every
 * later build, while InitServices replaces the other services, so RestartServices can stop,
 * rebuild and restart them without reloading settings. After startup, database size and free space
 * on C: are checked and reported as alerts, the view model locator is published as a resource and
 * the main window is shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using DeviceService;
using DeviceService.Devices;
using Kiosk.Ui.ViewModel;

namespace Kiosk.Ui
{
    public partial class App : Application
    {
        /// <summary>
        /// Held in a field for the life of the process, so the mutex taken in Application_Startup
        /// stays referenced while this instance runs.
        /// </summary>
        Mutex m;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Inside this class the name DeviceService means this property, not the namespace, which
        /// is why the device types below are written with global::.
        /// </summary>
        public DeviceService.iDeviceService DeviceService { get; set; }
        public FingerprintService.iFingerprintService FingerprintService { get; set; }
        public TemperatureMonitorService.iTemperatureMonitorService TempMonitorService { get; set; }
        public CreditHandler.iCreditHandlerService CreditHandlerService { get; set; }
        public MiddlewareService.iMiddlewareService MiddlewareService { get; set; }
        public SessionService.iSessionService SessionService { get; set; }
        public ShoppingCartService.iShoppingCartService ShoppingCartService { get; set; }
        public AlertService.iAlertService AlertService { get; set; }
        public USATCardManager.iUSATCardManagerService USATCardManager { get; set; }
        public UCBMonitorService.iUCBMonitorService UCBMonitorService { get; set; }
        public UdpMessageService.iUdpMessageService UdpMessageService { get; set; }
        /// <summary>
        /// Created and loaded in Application_Startup, not in InitServices, so a service restart
        /// reuses the same configuration object.
        /// </summary>
        public ConfigurationService.ConfigurationService ConfigurationService { get; set; }
        /// <summary>
        /// Also set once at startup. CardReader receives it in StartServices, so it must exist
        /// before that call.
        /// </summary>
        public LanguageService.iLanguageService LanguageService { get; set; }

        public System.Windows.Media.MediaPlayer MediaPlayer { get; set; }


        /// <summary>
        /// Builds new service objects without starting them, and needs ConfigurationService loaded
        /// first. The order follows constructor dependencies. MiddlewareService takes the device,
        /// temperature and credit services, and the activities take the session service and others.
        /// AlertService comes after SessionService, which it receives.
        /// </summary>
        void InitServices()
        {
            // Instantiate new services.
            this.DeviceService = new DeviceService.DeviceService();

            // Set the serialNumber variable for NLog
            string serialNo = DeviceHelper.GetMacAddress(); 
            NLog.LogManager.Configuration.Variables["serialNumber"] = serialNo;
                                         
            FingerprintService = new FingerprintService.FingerprintService(ConfigurationService);
            TempMonitorService = new TemperatureMonitorService.TemperatureMonitorService(this.DeviceService, ConfigurationService);
            CreditHandlerService = new CreditHandler.CreditHandlerService(this.DeviceService, ConfigurationService);
            MiddlewareService = new MiddlewareService.MiddlewareService(this.DeviceService, TempMonitorService, CreditHandlerService, ConfigurationService, 5);
  
            ShoppingCartService = new ShoppingCartService.ShoppingCartService(ConfigurationService);
            // The cash checkout setting is read once here and passed as a value, so a later change
            // reaches UCBMonitorService only after InitServices runs again.
            UCBMonitorService = new UCBMonitorService.UCBMonitorService(this.DeviceService, ConfigurationService.CreditHandlerAllowCashCheckout);
            UdpMessageService = new UdpMessageService.UdpMessageService(ConfigurationService);

            SessionService = new SessionService.SessionService(ConfigurationService);
            // Each activity is registered with the session service and given only the services it
            // uses.
            SessionService.AddActivity(new Activities.CheckoutActivity(SessionService, this.DeviceService, CreditHandlerService, FingerprintService, ShoppingCartService, UdpMessageService, ConfigurationService));
            SessionService.AddActivity(new Activities.DeviceTestsActivity(SessionService, this.DeviceService));

            Activities.IdleActivity idleActivity = new Activities.IdleActivity(SessionService, this.DeviceService, CreditHandlerService, ShoppingCartService);
            SessionService.AddActivity(idleActivity);
            // The same idle instance is both registered as an activity and set as the session's
            // idle activity.
            SessionService.IdleActivity = idleActivity;

            SessionService.AddActivity(new Activities.OperatorMenuActivity());
            SessionService.AddActivity(new Activities.ShoppingActivity(SessionService, this.DeviceService, CreditHandlerService, FingerprintService, ShoppingCartService));

            SessionService.AddActivity(new Activities.StoredValueActivity(SessionService, this.DeviceService, CreditHandlerService, FingerprintService));
            SessionService.AddActivity(new Activities.StoredValueCashReloadActivity(SessionService, this.DeviceService, CreditHandlerService));
            SessionService.AddActivity(new Activities.StoredValueCreditReloadActivity(SessionService, this.DeviceService, CreditHandlerService));
            SessionService.AddActivity(new Activities.StoredValueRedeemPromoActivity(SessionService, CreditHandlerService, this.DeviceService));
            SessionService.AddActivity(new Activities.StoredValueFingerprintRegistrationActivity(SessionService, this.DeviceService, CreditHandlerService, FingerprintService));
            SessionService.AddActivity(new Activities.SVCRegistrationActivity(SessionService, this.DeviceService, CreditHandlerService));
            SessionService.AddActivity(new Activities.FingerprintActivity(SessionService, this.DeviceService, FingerprintService));
            SessionService.AddActivity(new Activities.CashCheckoutActivity(SessionService, this.DeviceService, CreditHandlerService, ShoppingCartService, UCBMonitorService, ConfigurationService));

            AlertService = new AlertService.AlertService(DeviceService, TempMonitorService, SessionService, CreditHandlerService);
            USATCardManager = new USATCardManager.USATCardManagerService(AlertService, ConfigurationService);
            // The player belongs to the UI thread, so a restart of the services keeps it.
            if (MediaPlayer == null)
                MediaPlayer = new System.Windows.Media.MediaPlayer();
        }

        /// <summary>
        /// Requires InitServices to have run, since every call here goes to the objects it created.
        /// Alerting starts first, then the devices, then the services that work with them. The
        /// credit handler client is attached before CreditHandlerService.Start, and the
        /// middleware's reboot handlers before its Start.
        /// </summary>
        public void StartServices()
        {
            AlertService.Start();

            DeviceService.AddDevice(global::DeviceService.Devices.BarcodeScanner.Factory(ConfigurationService, DeviceService));
            DeviceService.AddDevice(global::DeviceService.Devices.BillValidator.Factory(ConfigurationService, DeviceService));
            DeviceService.AddDevice(global::DeviceService.Devices.Camera.Factory(ConfigurationService, DeviceService));
            DeviceService.AddDevice(global::DeviceService.Devices.CastlesTerminal.Factory(ConfigurationService, DeviceService));
            DeviceService.AddDevice(global::DeviceService.Devices.FingerprintScanner.Factory(ConfigurationService, DeviceService));
            // CardReader is the only device factory that also receives the language service.
            DeviceService.AddDevice(global::DeviceService.Devices.CardReader.Factory(ConfigurationService, DeviceService, LanguageService));
            DeviceService.AddDevice(global::DeviceService.Devices.NayaxTerminal.Factory(ConfigurationService, DeviceService));
            DeviceService.AddDevice(global::DeviceService.Devices.RfidReader.Factory(ConfigurationService, DeviceService));
            DeviceService.AddDevice(global::DeviceService.Devices.SensorBoard.Factory(ConfigurationService, DeviceService));
            DeviceService.AddDevice(global::DeviceService.Devices.DoorSwitch.Factory(ConfigurationService, DeviceService));
            DeviceService.AddDevice(global::DeviceService.Devices.UCB.Factory(ConfigurationService, DeviceService));
            // All devices are added before StartAll, so it starts the full set in one pass.
            DeviceService.StartAll();
            FingerprintService.Start();

            TempMonitorService.Start();

            // The client factory receives CreditHandlerService itself, and the client is set
            // before Start is called.
            CreditHandlerService.SetCreditHandlerClient(CreditHandler.CreditHandlerClient.Factory(DeviceService, CreditHandlerService, ConfigurationService));
            CreditHandlerService.Start();

            // Handlers are attached before MiddlewareService.Start, so a reboot request raised
            // during Start is handled.
            MiddlewareService.Reboot += MiddlewareService_Reboot;
            MiddlewareService.SoftReboot += MiddlewareService_SoftReboot;
            MiddlewareService.Start();

            SessionService.Start();

            ShoppingCartService.Start();

            ((UCBMonitorService.iService)this.UCBMonitorService).Start();
            this.UdpMessageService.Start();
        }

        /// <summary>
        /// Shuts down only this application, not the machine. Dispatcher.Invoke runs Shutdown on
        /// the UI thread, whichever thread raised the event, and blocks the caller until it has
        /// run.
        /// </summary>
        private void MiddlewareService_SoftReboot(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(new Action(() => { Current.Shutdown(); }));
            return;
        }

        /// <summary>
        /// Restarts the whole machine rather than just the application.
        /// </summary>
        private void MiddlewareService_Reboot(object sender, EventArgs e)
        {
            Reboot();
        }

        /// <summary>
        /// Stops what StartServices started, beginning with alerting. Devices are stopped before
        /// they are removed from the device service.
        /// </summary>
        public void StopServices()
        {
            AlertService.Stop();

            DeviceService.StopAll();
            DeviceService.RemoveAll();

            FingerprintService.Stop();

            TempMonitorService.Stop();

            CreditHandlerService.Stop();

            SessionService.Stop();

            ShoppingCartService.Stop();

            MiddlewareService.Stop();

            ((UCBMonitorService.iService)this.UCBMonitorService).Stop();
            this.UdpMessageService.Stop();
        }

        /// <summary>
        /// Raised on the UI thread when RestartServices has started the new services, so view
        /// models that hold services take the new ones.
        /// </summary>
        public event EventHandler ServicesRestarted;

        /// <summary>
        /// Stops the services, builds and starts them anew, and hands the new ones to the
        /// locator for view models created from now on. It may run off the UI thread.
        /// </summary>
        public void RestartServices()
        {
            // ConfigurationService, LanguageService and MediaPlayer survive this sequence and
            // everything else is replaced, so view models holding old service references must take
            // the new ones.
            StopServices();
            InitServices();
            StartServices();
            // The locator is resubscribed only after the new services are running.
            ViewModelLocator.SubscribeServices();
            // Dispatcher.Invoke runs the handlers on the UI thread and returns only when they have
            // finished, even when RestartServices runs on another thread.
            Dispatcher.Invoke(() => ServicesRestarted?.Invoke(this, EventArgs.Empty));
        }

        public void Reboot()
        {
            // Asks Windows to restart after a one second delay (-r restart, -t 1 delay in
            // seconds). Process.Start returns once the command is launched, and the services are
            // not stopped here.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = "shutdown.exe",
                Arguments = "-r -t 1"
            });
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // AlertService is null when startup returned before InitServices, as when a second
            // instance shuts itself down, so there is nothing to report or stop.
            if (AlertService == null)
                return;
            AlertService.CreateNewAlert("ApplicationExit");
            StopServices();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs. Whether the runtime terminates is given by e.IsTerminating, which is
            // written into the message.
            logger.Error((Exception)e.ExceptionObject, "Unhandled Application Exception, Terminating: " + (e.IsTerminating ? "True" : "False"));
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // We only allow one instance, and if another one is running exit the new one
            bool createdMutex = false;
            // createdMutex is true only when this call created the named mutex and took ownership.
            // If another process already holds the name, it is false and this instance exits
            // without building any services.
            m = new Mutex(true, "Kiosk", out createdMutex);
            if (!createdMutex)
            {
                logger.Error("Another instance is already running, exiting!");
                Shutdown();
                return;
            }
            GC.KeepAlive(m);

            // Registered only after the single-instance check, so a second instance that exits
            // never installs it.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Create a new ConfigurationService instance and initialize it with
            // any values in the configuration file.

            var random = new Random();
            // The name is KIOSK, then the date as yyyyMMdd, then Random.Next(9999), a number from
            // 0 to 9998 with no zero padding. A draw of 42 adds "42", so the length varies.
            string RandomString = "KIOSK" + DateTime.Now.ToString("yyyyMMdd") + random.Next(9999);
            ConfigurationService = new ConfigurationService.ConfigurationService(RandomString);
            // The file is loaded before the database, and both finish before the language setting
            // is read.
            ConfigurationService.LoadFromFile("Config/Configuration.xml");
            ConfigurationService.LoadFromDB();
            ConfigurationService.defaultLanguages multilanguage_default = (ConfigurationService.defaultLanguages)ConfigurationService.GetValue<ConfigurationService.defaultLanguages>(global::ConfigurationService.SettingNames.MULTILANGUAGE_DEFAULT);

            // en, fr and es each create a LanguageService in that language; any other value
            // starts in English.
            switch (multilanguage_default)
            {
                default:
                case global::ConfigurationService.defaultLanguages.en:
                    LanguageService = new LanguageService.LanguageService(global::LanguageService.Iso639languages.en);
                    break;
                case global::ConfigurationService.defaultLanguages.fr:
                    LanguageService = new LanguageService.LanguageService(global::LanguageService.Iso639languages.fr);
                    break;
                case global::ConfigurationService.defaultLanguages.es:
                    LanguageService = new LanguageService.LanguageService(global::LanguageService.Iso639languages.es);
                    break;
            }
            try
            {
                // The folder path is relative to the working directory. If the folder is missing
                // or any file fails to load, the exception is logged, the remaining files are
                // skipped and startup goes on.
                var files = Directory.GetFiles("Languages", "Language.*.xml");
                foreach (string file in files)
                    LanguageService.LoadFromFile(file);
            }
            catch (Exception exception)
            {
                logger.Error(exception, "An unhandled exception has occurred");
            }
            // Runs even when loading the files failed.
            LanguageService.LoadFromDB();

            // Create the Devices and other Services
            // and populate with devices from the configuration settings.
            InitServices();
            // Runs only after the language service is filled, since StartServices passes it to the
            // card reader.
            StartServices();

            AlertService.CreateNewAlert("ApplicationStartup");

            try
            {
                // Length throws if the file is missing, and the catch below then also skips the
                // disk check.
                FileInfo dbInfo = new FileInfo("Database/VEKioskDB.sqlite");
                var dbLength = dbInfo.Length;
                // 524288000 bytes is 500 × 1024 × 1024, the 500 MB that the alert names.
                var sizeLimit = Convert.ToInt64(524288000);

                if (dbLength > sizeLimit)
                {
                    // Integer division truncates: 600,000,000 bytes gives 585,937 and then 572 MB.
                    var dbLengthMb = dbLength / 1024 / 1024;
                    AlertService.CreateNewAlert("DatabaseSize", $"Database size exceeds 500 MB, this may affect performance - Current size: {dbLengthMb} MB");
                }

                // Only a drive named exactly C:\ is checked. If none exists, no free space alert
                // is raised.
                DriveInfo primaryDrive = DriveInfo.GetDrives().Where(x => x.Name.Equals(@"C:\")).FirstOrDefault();
                if (primaryDrive != null)
                {
                    // The float cast keeps the division from truncating to zero. For example, 20
                    // GB free of 500 GB gives 4, which is below 5 and raises the alert.
                    var driveFreeSpaceFactor = (float)primaryDrive.AvailableFreeSpace / primaryDrive.TotalSize * 100;
                    if (driveFreeSpaceFactor < 5)
                    {
                        AlertService.CreateNewAlert("DiskFreeSpace", $"Primary Hard Disk has less than 5% free space remaining, this may affect performace");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Database file does not exist");
            }

            // Set before the main window is built, so views that look up this resource by key find
            // the locator.
            Application.Current.Resources["ViewModelLocator"] = new ViewModelLocator();

            // Delay setting the visual root until after all of the services have been
            // instantiated.
            View.MainWindow mainWindow = new View.MainWindow();
            mainWindow.Show();
        }
    }
}
