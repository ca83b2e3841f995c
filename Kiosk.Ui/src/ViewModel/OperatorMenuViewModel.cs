/*
 * Drives the operator menu: its labels, a status panel and the operator commands. Loading the view
 * sets the labels and calls UpdateStatus, which rebuilds the temperature rows and the pending
 * transaction and middleware sync lines from their services; the collection, unlock and unlock-all
 * commands call it again afterwards so the panel shows their effect. Restarting the services opens
 * a waiting dialog and runs the restart on a background task, and the restarted event swaps in the
 * new service instances and reloads the menu. The remaining commands open the administrator PIN
 * pad or leave the menu through messenger notifications.
 */
using ConfigurationService;
using CreditHandler;
using DeviceService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using MiddlewareService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TemperatureMonitorService;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Operator menu, shown while the door is open or after the operator PIN: cash collections,
    /// temperatures with their locks, pending offline transactions, the last middleware syncs,
    /// restarting the services, the administrator login and the way back to shopping.
    /// </summary>
    public class OperatorMenuViewModel : ViewModelBase
    {
        #region Private Variables
        private string _operatorMenuText;
        private string _postCollectionText;
        private string _temperaturesText;
        private string _unlockText;
        private string _pendingTransactionsText;
        private string _lastHeartbeatText;
        private string _lastProductUpdateText;
        private string _lastSalePostedText;
        private string _lastCollectionPostedText;
        private string _restartServicesText;
        private string _loginText;
        private string _exitText;
        /// <summary>
        /// Replaced with a new list on every update rather than changed in place; List&lt;T&gt;
        /// raises no change events, so only the setter's property change refreshes the bound rows.
        /// </summary>
        private List<TemperatureMonitorStatus> _temperatures;
        private iDeviceService deviceService;
        private iTemperatureMonitorService temperatureMonitorService;
        private iMiddlewareService middlewareService;
        private iCreditHandlerService creditHandlerService;
        private iConfigurationService configuration;
        /// <summary>
        /// The language service is not swapped on a restart; every label and status line is looked
        /// up through it.
        /// </summary>
        private iLanguageService languageService;
        #endregion

        #region Public Properties
        public ICommand PostCollectionCommand { get; private set; }
        public ICommand UnlockCommand { get; private set; }
        public ICommand UnlockAllCommand { get; private set; }
        public ICommand RestartServicesCommand { get; private set; }
        public ICommand AdminLoginCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public string OperatorMenuText
        {
            get { return _operatorMenuText; }
            set { _operatorMenuText = value; RaisePropertyChanged("OperatorMenuText"); }
        }

        public string PostCollectionText
        {
            get { return _postCollectionText; }
            set { _postCollectionText = value; RaisePropertyChanged("PostCollectionText"); }
        }

        public string TemperaturesText
        {
            get { return _temperaturesText; }
            set { _temperaturesText = value; RaisePropertyChanged("TemperaturesText"); }
        }

        public string UnlockText
        {
            get { return _unlockText; }
            set { _unlockText = value; RaisePropertyChanged("UnlockText"); }
        }

        public string PendingTransactionsText
        {
            get { return _pendingTransactionsText; }
            set { _pendingTransactionsText = value; RaisePropertyChanged("PendingTransactionsText"); }
        }

        public string LastHeartbeatText
        {
            get { return _lastHeartbeatText; }
            set { _lastHeartbeatText = value; RaisePropertyChanged("LastHeartbeatText"); }
        }

        public string LastProductUpdateText
        {
            get { return _lastProductUpdateText; }
            set { _lastProductUpdateText = value; RaisePropertyChanged("LastProductUpdateText"); }
        }

        public string LastSalePostedText
        {
            get { return _lastSalePostedText; }
            set { _lastSalePostedText = value; RaisePropertyChanged("LastSalePostedText"); }
        }

        public string LastCollectionPostedText
        {
            get { return _lastCollectionPostedText; }
            set { _lastCollectionPostedText = value; RaisePropertyChanged("LastCollectionPostedText"); }
        }

        public string RestartServicesText
        {
            get { return _restartServicesText; }
            set { _restartServicesText = value; RaisePropertyChanged("RestartServicesText"); }
        }

        public string LoginText
        {
            get { return _loginText; }
            set { _loginText = value; RaisePropertyChanged("LoginText"); }
        }

        public string ExitText
        {
            get { return _exitText; }
            set { _exitText = value; RaisePropertyChanged("ExitText"); }
        }

        /// <summary>
        /// One row per configured temperature monitor.
        /// </summary>
        public List<TemperatureMonitorStatus> Temperatures
        {
            get { return _temperatures; }
            set { _temperatures = value; RaisePropertyChanged("Temperatures"); }
        }
        #endregion

        #region Constructor
        public OperatorMenuViewModel(iDeviceService deviceService, iTemperatureMonitorService temperatureMonitorService, iMiddlewareService middlewareService,
                                     iCreditHandlerService creditHandlerService, iConfigurationService configuration, iLanguageService lngSvc)
        {
            this.deviceService = deviceService;
            this.temperatureMonitorService = temperatureMonitorService;
            this.middlewareService = middlewareService;
            this.creditHandlerService = creditHandlerService;
            this.configuration = configuration;
            this.languageService = lngSvc;
            // Starts empty so the bound list has a value before the first load fills it.
            Temperatures = new List<TemperatureMonitorStatus>();
            PostCollectionCommand = new RelayCommand(PostCollection);
            // Takes the monitor Id as its parameter and passes it to Unlock.
            UnlockCommand = new RelayCommand<int>(Unlock);
            UnlockAllCommand = new RelayCommand(UnlockAll);
            RestartServicesCommand = new RelayCommand(RestartServices);
            AdminLoginCommand = new RelayCommand(AdminLogin);
            ExitCommand = new RelayCommand(Exit);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += OperatorMenuViewModel_ServicesRestarted;
        }

        /// <summary>
        /// The menu is open while the services restart, so it leaves the stopped services and
        /// shows the ones the application holds now as on load.
        /// </summary>
        private void OperatorMenuViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            // ViewUnloaded has no body, so this call has no effect; after the swap, ViewLoaded
            // rereads the labels and status from the new services while the menu stays open.
            ViewUnloaded();
            this.deviceService = ((App)Application.Current).DeviceService;
            this.temperatureMonitorService = ((App)Application.Current).TempMonitorService;
            this.middlewareService = ((App)Application.Current).MiddlewareService;
            // The configuration service is not swapped; the four services the status panel and
            // commands read are.
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
            ViewLoaded();
        }
        #endregion

        #region Private Methods
        private void ViewLoaded()
        {
            OperatorMenuText = languageService.GetValueToUpper("OPERATOR_MENU");
            PostCollectionText = languageService.GetValueToUpper("SEND_COLLECTIONS");
            TemperaturesText = languageService.GetValueToUpper("TEMPERATURES");
            UnlockText = languageService.GetValueToUpper("UNLOCK");
            RestartServicesText = languageService.GetValueToUpper("RESTART_SERVICES");
            LoginText = languageService.GetValueToUpper("LOGIN");
            ExitText = languageService.GetValueToUpper("EXIT_MENU");
            // The status is read only on load and after a command; it is not refreshed while the
            // menu sits open.
            UpdateStatus();
        }

        private void ViewUnloaded()
        {
        }

        /// <summary>
        /// Reads the temperatures, the locks, the pending offline transactions and the middleware
        /// sync times from their services.
        /// </summary>
        private void UpdateStatus()
        {
            // Readings are keyed by monitor Id; a monitor missing from the dictionary or with a
            // null reading gets an empty temperature.
            Dictionary<int, decimal?> temperatures = temperatureMonitorService.GetTemperatures();
            // One row per entry in TemperatureMonitors, in that order; area names are joined with
            // commas, so Cooler and Freezer give "Cooler, Freezer", and null names give an empty
            // string.
            Temperatures = temperatureMonitorService.TemperatureMonitors.Select(x => new TemperatureMonitorStatus
            {
                Id = x.Id,
                Areas = x.AreaNames == null ? string.Empty : string.Join(", ", x.AreaNames),
                Temperature = temperatures.ContainsKey(x.Id) && temperatures[x.Id].HasValue ? temperatures[x.Id].Value.ToString("0.0") : string.Empty,
                IsLocked = temperatureMonitorService.IsTempSensorLocked(x.Id)
            }).ToList();

            // The count is appended as a plain number after the translated label and a colon.
            PendingTransactionsText = languageService.GetValueToUpper("PENDING_TRANSACTIONS") + ": " + creditHandlerService.GetPendingTransactionsCount();
            // Each sync line goes through SyncTime, so a sync that has not happened shows a dash.
            LastHeartbeatText = languageService.GetValueToUpper("LAST_HEARTBEAT") + ": " + SyncTime(middlewareService.LastHeartbeat);
            LastProductUpdateText = languageService.GetValueToUpper("LAST_PRODUCT_UPDATE") + ": " + SyncTime(middlewareService.LastProductUpdate);
            LastSalePostedText = languageService.GetValueToUpper("LAST_SALE_POSTED") + ": " + SyncTime(middlewareService.LastSalePosted);
            LastCollectionPostedText = languageService.GetValueToUpper("LAST_COLLECTION_POSTED") + ": " + SyncTime(middlewareService.LastCollectionPosted);
        }

        /// <summary>
        /// DateTime.MinValue means the sync has not happened since the service started.
        /// </summary>
        private string SyncTime(DateTime time)
        {
            // "g" is the current culture's short date with short time; only an exact
            // DateTime.MinValue gives the dash.
            return time == DateTime.MinValue ? "-" : time.ToString("g");
        }

        /// <summary>
        /// Stamps the bills not yet collected as one collection, which the middleware then posts.
        /// When there was nothing to collect the stamp stays the same and the operator is told so.
        /// </summary>
        private void PostCollection()
        {
            // Success is detected by comparing the last collection stamp before and after the
            // post: if the stamp moved a collection was made, and if it is unchanged there was
            // nothing to collect.
            DateTime lastCollection = MiddlewareServceExtension.GetLastCollection();
            middlewareService.PostCollection();
            bool collected = MiddlewareServceExtension.GetLastCollection() != lastCollection;

            DialogMessageViewModel viewModel = SimpleIoc.Default.GetInstance<DialogMessageViewModel>();
            // The SEND_COLLECTIONS key doubles as the success message, and NO_COLLECTIONS_POSTED
            // is shown when the stamp did not move.
            viewModel.DialogMessage = languageService.GetValueToUpper(collected ? "SEND_COLLECTIONS" : "NO_COLLECTIONS_POSTED");

            // The result dialog closes itself after 3000 ms.
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage
                {
                    UserControlType = typeof(DialogMessageControl),
                    DialogTimeout = new DialogTimeoutMessage { Timeout = 3000 }
                }, "PostCollection"));

            // Refreshes the panel so the last collection posted line shows the new time.
            UpdateStatus();
        }

        private void Unlock(int id)
        {
            // Only the lock of the given monitor is reset; the refresh then shows its new lock
            // state.
            temperatureMonitorService.ResetTempSensorLock(id);
            UpdateStatus();
        }

        private void UnlockAll()
        {
            // Resets every temperature lock at once and then refreshes all the rows.
            temperatureMonitorService.ResetAllTempLocks();
            UpdateStatus();
        }

        /// <summary>
        /// The services are restarted off the UI thread; the restarting dialog closes when the
        /// application reports the services restarted, or after a minute.
        /// </summary>
        private void RestartServices()
        {
            // The dialog is requested first, so it appears before the restart begins; its 60000 ms
            // timeout closes it after a minute if the restarted event never comes.
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage
                {
                    UserControlType = typeof(RestartingServicesControl),
                    DialogTimeout = new DialogTimeoutMessage { Name = "RestartingServices", Timeout = 60000 }
                }, "RestartingServices"));

            // The restart runs on a thread pool task, leaving the UI thread free to show the
            // dialog; this method returns before the restart finishes.
            Task.Factory.StartNew(() =>
            {
                ((App)Application.Current).RestartServices();
            });
        }

        /// <summary>
        /// Opens the PIN pad in administrator mode; a correct PIN opens the administrator menu.
        /// </summary>
        private void AdminLogin()
        {
            // Set on the shared PIN pad view model before the message goes out, because the PIN
            // pad reads it when it opens.
            SimpleIoc.Default.GetInstance<AdminLogInViewModel>().OperatorMenuLogin = false;
            // The PIN pad closes after 20000 ms, twenty seconds without a login.
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage
                {
                    UserControlType = typeof(AdminLogInControl),
                    DialogTimeout = new DialogTimeoutMessage { Name = "AdminLogin", Timeout = 20000 }
                }, "OpenAdminMenu"));
        }

        /// <summary>
        /// The main view toggles the operator menu off and returns to shopping.
        /// </summary>
        private void Exit()
        {
            // The message body is empty; the ExitOpMenu token tells the main view to close the
            // menu.
            MessengerInstance.Send(new NotificationMessage<OperatorMenuMessage>(new OperatorMenuMessage(), "ExitOpMenu"));
        }
        #endregion
    }

    /// <summary>
    /// One temperature monitor as the operator menu lists it.
    /// </summary>
    public class TemperatureMonitorStatus
    {
        /// <summary>
        /// The monitor's Id, the same key used to look up its temperature and lock state.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Area names joined with commas, or an empty string when the monitor has none.
        /// </summary>
        public string Areas { get; set; }
        /// <summary>
        /// The reading with one decimal, or an empty string when there is none.
        /// </summary>
        public string Temperature { get; set; }
        /// <summary>
        /// Whether the temperature lock is set, read when the row was built.
        /// </summary>
        public bool IsLocked { get; set; }
    }
}
