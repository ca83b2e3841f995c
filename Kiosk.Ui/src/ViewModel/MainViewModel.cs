/*
 * Runs the kiosk's main window by holding one full-screen view and one overlaid dialog view, and
 * switching them in response to session, device, shopping-cart and messenger events. Loaded
 * subscribes to all of those sources and Unloaded removes the same handlers, so the two must stay
 * paired; a services restart runs Unloaded, takes the application's new service instances, then
 * runs Loaded again. A dialog shown with a timeout is counted down by a one-second timer, which
 * broadcasts a DialogueTimedOut message when time runs out. Most handlers make their view and
 * dialog changes through Application.Current.Dispatcher.Invoke.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CreditHandler;

using DeviceService;
using DeviceService.Devices;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;

using NLog;

using SessionService;

using ShoppingCartService;

using ConfigurationService;
using Kiosk.Configuration;

using LanguageService;

using Kiosk.Ui.Model;
using Kiosk.Ui.Activities;
using Kiosk.Ui.View;


namespace Kiosk.Ui.ViewModel {
    /// <summary>
    /// View model whose commands are bound to the main window's input, load and unload events, and
    /// whose CurrentView, CurrentDialogView, DialogVisible and WindowTopmost properties drive what
    /// the window shows.
    /// </summary>
    public class MainViewModel : ViewModelBase {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Topmost state the window actually uses. It is forced to false while the operator menu or
        /// the admin main menu is shown, and is set back from _setWindowTopmost when those menus
        /// are left.
        /// </summary>
        private bool _windowTopmost;
        /// <summary>
        /// Topmost preference flipped by TopmostCommand; it is what WindowTopmost returns to after
        /// the operator or admin menus.
        /// </summary>
        private bool _setWindowTopmost;

        private UserControl _currentView;
        private UserControl _currentDialogView;
        private Visibility _dialogVisible;

        /// <summary>
        /// Set by StartScreenSaver and cleared by ExitFromScreenSaver. While it is set, key presses
        /// are not reported as session activity.
        /// </summary>
        private bool _screenSaverEnabled;

        /// <summary>
        /// Ticks every 1000 ms once started. Its Elapsed handler is attached in Loaded and removed
        /// in Unloaded, and System.Timers.Timer raises Elapsed on a thread-pool thread.
        /// </summary>
        private System.Timers.Timer _dialogTimer;
        /// <summary>
        /// Full length in ms of the current dialog countdown, never below 2000 after
        /// SetDialogTimer.
        /// </summary>
        private int _dialogTimeout;
        /// <summary>
        /// Milliseconds left in the current countdown, lowered by 1000 on each tick and reset to
        /// _dialogTimeout when the timer stops.
        /// </summary>
        private int _currentDialogTimeout;
        /// <summary>
        /// Configured checkout timeout in seconds, read on each Loaded and multiplied by 1000 for
        /// the checkout dialogs.
        /// </summary>
        private int _transactionTimeoutSeconds;

        /// <summary>
        /// Not readonly because MainViewModel_ServicesRestarted replaces these four references with
        /// the application's new instances.
        /// </summary>
        private iSessionService _sessionService;
        private iDeviceService _deviceService;
        private iCreditHandlerService _creditHandlerService;
        private iFingerprintScanner _fingerprintScanner;
        private iShoppingCartService _shoppingCartService;
        /// <summary>
        /// Configuration and language services stay the same across a services restart.
        /// </summary>
        private readonly iConfigurationService _configurationService;
        private readonly iLanguageService _languageService;

        /// <summary>
        /// Both devices are fetched from the device service in Loaded, so after a restart they come
        /// from the new device service.
        /// </summary>
        private iDoorSwitch _doorSwitch;
        private iBarcodeScanner _barcodeScanner;

        /// <summary>
        /// Called whenever a keyboard or stylus key is pressed while over the window
        /// </summary>
        public ICommand PreviewKeyDownCommand { get; private set; }
        /// <summary>
        /// Called whenever a mouse or stylus button is pressed while over the window
        /// </summary>
        public ICommand PreviewMouseDownCommand { get; private set; }


        /// <summary>
        /// Called whenever we want to close the application
        /// </summary>
        public ICommand ExitCommand { get; private set; }
        /// <summary>
        /// Called when dialog for manual barcode entry is to be activated
        /// </summary>
        public ICommand ManualBarcodeCommand { get; private set; }
        /// <summary>
        /// Called whenever the operator menu is to be toggled
        /// </summary>
        public ICommand OpMenuCommand { get; private set; }
        /// <summary>
        /// Called whenever the topmost state of the window is to be toggled
        /// </summary>
        public ICommand TopmostCommand { get; private set; }
        /// <summary>
        /// Called whenever we want to reset the session activities and close the dialog
        /// </summary>
        public ICommand ResetCommand { get; private set; }
        /// <summary>
        /// Called whenever the session information is to be written to the trace
        /// </summary>
        public ICommand SessionInfoCommand { get; private set; }
        /// <summary>
        /// Called whenever the Screen Saver is to be Started
        /// </summary>
        public ICommand StartScreenSaverCommand { get; private set; }
        /// <summary>
        /// Called whenever the main window is loaded
        /// </summary>
        public ICommand ViewLoadedCommand { get; private set; }
        /// <summary>
        /// Called whenever the main window is unloaded
        /// </summary>
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// Raises a change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool WindowTopmost {
            get => _windowTopmost;
            set {
                _windowTopmost = value;
                // ReSharper disable once ExplicitCallerInfoArgument
                RaisePropertyChanged("WindowTopmost");
            }
        }

        public bool SetWindowTopmost
        {
            get => _setWindowTopmost;
            set {
                _setWindowTopmost = value;
                // ReSharper disable once ExplicitCallerInfoArgument
                RaisePropertyChanged("SetWindowTopmost");
            }
        }

        /// <summary>
        /// Assigning the same control instance is ignored, so no change notification is raised for
        /// it.
        /// </summary>
        public UserControl CurrentView {
            get => _currentView;
            set {
                if (value == _currentView) 
                    return;
                
                _currentView = value;
                // ReSharper disable once ExplicitCallerInfoArgument
                RaisePropertyChanged("CurrentView");
            }
        }

        public UserControl CurrentDialogView {
            get => _currentDialogView;
            set {
                if (value == _currentDialogView) 
                    return;
                
                _currentDialogView = value;
                // ReSharper disable once ExplicitCallerInfoArgument
                RaisePropertyChanged("CurrentDialogView");
            }
        }

        public Visibility DialogVisible {
            get => _dialogVisible;
            set {
                _dialogVisible = value;
                // ReSharper disable once ExplicitCallerInfoArgument
                RaisePropertyChanged("DialogVisible");
            }
        }

        /// <summary>
        /// Main menu control created by ApplyTheme for the configured theme. Its type is where the
        /// operator menu, the admin menu and the door-closed handler return to.
        /// </summary>
        private UserControl CurrentMainMenu { get; set; }
        /// <summary>
        /// View type to restore when the screen saver ends.
        /// </summary>
        private UserControl PrevCurrentView { get; set; }

        /// <summary>
        /// The application's live merged-dictionary collection, so ApplyTheme's changes affect
        /// resources across the whole application.
        /// </summary>
        private Collection<ResourceDictionary> dictionaries { get; }

        /// <summary>
        /// Stores the services and creates the commands. Only the ServicesRestarted subscription is
        /// made here; every other event handler is attached in Loaded.
        /// </summary>
        public MainViewModel(
            iSessionService sessionService, 
            iDeviceService deviceService,
            iCreditHandlerService creditHandlerService,
            iShoppingCartService shoppingCartService,
            iConfigurationService configurationService,
            iLanguageService languageService
        ) {
            _sessionService = sessionService;
            _deviceService = deviceService;
            _creditHandlerService = creditHandlerService;
            _shoppingCartService = shoppingCartService;
            _configurationService = configurationService;
            _languageService = languageService;

            PreviewMouseDownCommand = new RelayCommand(OnPreviewMouseDown);
            PreviewKeyDownCommand = new RelayCommand(OnPreviewKeyDown);

            ExitCommand = new RelayCommand(OnExit);
            OpMenuCommand = new RelayCommand(OnToggleOpMenu);
            TopmostCommand = new RelayCommand(OnToggleWindowTopmost);
            ResetCommand = new RelayCommand(OnReset);
            SessionInfoCommand = new RelayCommand(OnSessionInfo);
            StartScreenSaverCommand = new RelayCommand(StartScreenSaver);
            ViewLoadedCommand = new RelayCommand(Loaded);
            ViewUnloadedCommand = new RelayCommand(Unloaded);
            ManualBarcodeCommand = new RelayCommand(ManualBarcode);

            // Keeps a reference to the collection itself rather than a copy, so clearing and
            // adding in ApplyTheme take effect on Application.Current.Resources.
            dictionaries = Application.Current.Resources.MergedDictionaries;

            // The 1000 ms interval is what DialogTimer_Elapsed relies on when it subtracts 1000
            // per tick. The timer is not started until SetDialogTimer runs.
            _dialogTimer = new System.Timers.Timer(1000);
            // The dialog area starts hidden and only ShowDialog makes it visible.
            DialogVisible = Visibility.Collapsed;

            ((App)Application.Current).ServicesRestarted += MainViewModel_ServicesRestarted;
        }

        /// <summary>
        /// The window stays loaded through a restart, so its hooks leave the stopped services and
        /// take the ones the application holds now as on load, which brings back the main menu.
        /// </summary>
        private void MainViewModel_ServicesRestarted(object sender, EventArgs e) {
            // Unloaded must run while the fields still point at the old services, because removing
            // handlers from the new instances would leave them attached to the old ones.
            Unloaded();
            _sessionService = ((App)Application.Current).SessionService;
            _deviceService = ((App)Application.Current).DeviceService;
            _creditHandlerService = ((App)Application.Current).CreditHandlerService;
            _shoppingCartService = ((App)Application.Current).ShoppingCartService;
            Loaded();
        }

        /// <summary>
        /// Writes the session service's ToString output to System.Diagnostics.Trace listeners.
        /// </summary>
        private void OnSessionInfo() {
            Trace.Write(_sessionService.ToString());
        }

        /// <summary>
        /// ApplyTheme must run before CurrentView is assigned, because ApplyTheme is what sets
        /// CurrentMainMenu. Without it the first load would show a null view.
        /// </summary>
        private void Loaded() {
            // Falls back to 30 seconds when the setting is absent, giving a 30000 ms checkout
            // dialog timeout.
            _transactionTimeoutSeconds = _configurationService.GetValue(SettingNames.CREDITHANDLER_TRANSACTIONTIMEOUTSECONDS, 30);

            // Invoke runs synchronously, so CurrentMainMenu is set before the next statement reads
            // it.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ApplyTheme(_configurationService.GetValue(SettingNames.THEME, themeTypes.Default));
            }));
            
            // Sets both values, so a screen saver that starts before any other navigation returns
            // to the main menu.
            PrevCurrentView = CurrentView = CurrentMainMenu;

            // Every subscription made here has a matching removal in Unloaded. Adding one without
            // the other would attach handlers twice after a services restart.
            _dialogTimer.Elapsed += DialogTimer_Elapsed;

            _sessionService.SessionTimeout += SessionService_SessionTimeout;
            _sessionService.SessionActivityDetected += SessionService_SessionActivityDetected;
            _sessionService.SessionIdleTimeout += SessionService_SessionIdleTimeout;

            _doorSwitch = _deviceService.GetDevice<iDoorSwitch>();
            _doorSwitch.DoorClosed += DoorSwitch_DoorClosed;
            _doorSwitch.DoorOpened += DoorSwitch_DoorOpened;

            _barcodeScanner = _deviceService.GetDevice<iBarcodeScanner>();
            _barcodeScanner.BarcodeScanned += Bcs_BarcodeScanned;

            _shoppingCartService.ShoppingCartMaxAmountExceeded += ShoppingCartService_ShoppingCartMaxAmountExceeded;
            _shoppingCartService.ShoppingCartMaxQuantityExceeded += ShoppingCartService_ShoppingCartMaxQuantityExceeded;

            _fingerprintScanner = _deviceService.GetDevice<iFingerprintScanner>();
            _fingerprintScanner.FingerprintScanned += FingerprintScanner_FingerprintScanned;

            MessengerInstance.Register<NotificationMessage<DialogWindowMessage>>(this, OnSwitchDialogMessage);
            MessengerInstance.Register<NotificationMessage<AdministrativeMenuMessage>>(this, OnToggleAdminMenu);
            MessengerInstance.Register<NotificationMessage<OutOfServiceMessage>>(this, OnToggleOutOfService);
            MessengerInstance.Register<NotificationMessage<OperatorMenuMessage>>(this, OnToggleOpMenu);

            // The lock is stored as true by OnToggleOutOfService. When it is set, the kiosk comes
            // back up in the out-of-service view with the session stopped, instead of staying on
            // the main menu.
            if (_configurationService.GetValue(SettingNames.OUTOFSERVICELOCKENABLED, false)) {
                _sessionService.ActivityAlert("OutOfService", "");
                _sessionService.Stop();
                Application.Current.Dispatcher.Invoke(new Action(() => { SwitchView(typeof(OutOfServiceControl)); }));
            }
        }

        /// <summary>
        /// Mirrors Loaded handler for handler, and also unregisters the messenger recipients, so
        /// this instance stops reacting to the old services and messages.
        /// </summary>
        private void Unloaded() {
            _sessionService.SessionTimeout -= SessionService_SessionTimeout;
            _sessionService.SessionActivityDetected -= SessionService_SessionActivityDetected;
            _sessionService.SessionIdleTimeout -= SessionService_SessionIdleTimeout;

            _dialogTimer.Elapsed -= DialogTimer_Elapsed;

            _doorSwitch.DoorClosed -= DoorSwitch_DoorClosed;
            _doorSwitch.DoorOpened -= DoorSwitch_DoorOpened;

            _barcodeScanner.BarcodeScanned -= Bcs_BarcodeScanned;

            _shoppingCartService.ShoppingCartMaxAmountExceeded -= ShoppingCartService_ShoppingCartMaxAmountExceeded;
            _shoppingCartService.ShoppingCartMaxQuantityExceeded -= ShoppingCartService_ShoppingCartMaxQuantityExceeded;

            _fingerprintScanner.FingerprintScanned -= FingerprintScanner_FingerprintScanned;

            MessengerInstance.Unregister<NotificationMessage<DialogWindowMessage>>(this, OnSwitchDialogMessage);
            MessengerInstance.Unregister<NotificationMessage<AdministrativeMenuMessage>>(this, OnToggleAdminMenu);
            MessengerInstance.Unregister<NotificationMessage<OutOfServiceMessage>>(this, OnToggleOutOfService);
            MessengerInstance.Unregister<NotificationMessage<OperatorMenuMessage>>(this, OnToggleOpMenu);
        }

        /// <summary>
        /// Shows a 4-second message built from the configured maximum amount. The "c" format uses
        /// the current culture, so a limit of 50 appears as $50.00 under en-US. The timer is set
        /// before the dialog is switched in, so a re-request of an already open message dialog
        /// still restarts its countdown.
        /// </summary>
        private void ShoppingCartService_ShoppingCartMaxAmountExceeded(object sender, string e) {
            Application.Current.Dispatcher.Invoke(new Action(() => {
                DialogMessageViewModel dialogMessageViewModel = SimpleIoc.Default.GetInstance<DialogMessageViewModel>();
                decimal shoppingCartMaxAmount = _configurationService.GetValue(SettingNames.SHOPPINGCART_MAXAMOUNT, 0m);
                dialogMessageViewModel.DialogMessage = string.Format(_languageService.GetValueToUpper("SHOPPINGCART_MAX_AMOUNT_EXCEEDED"), shoppingCartMaxAmount.ToString("c"));
                dialogMessageViewModel.ReturnType = null;

                SetDialogTimer(new DialogTimeoutMessage { Timeout = 4000 });
                SwitchDialog(typeof(DialogMessageControl));
            }));
        }

        /// <summary>
        /// Same flow as the amount handler, but the configured maximum quantity is inserted as a
        /// plain integer string, with 0 used when the setting is absent.
        /// </summary>
        private void ShoppingCartService_ShoppingCartMaxQuantityExceeded(object sender, string e) {
            Application.Current.Dispatcher.Invoke(new Action(() => {
                DialogMessageViewModel dialogMessageViewModel = SimpleIoc.Default.GetInstance<DialogMessageViewModel>();
                int shoppingCartMaxQuantity = _configurationService.GetValue(SettingNames.SHOPPINGCART_MAXQUANTITY, 0);
                dialogMessageViewModel.DialogMessage =
                    string.Format(
                        _languageService.GetValueToUpper("SHOPPINGCART_MAX_QUANTITY_EXCEEDED"),
                        shoppingCartMaxQuantity.ToString());
                dialogMessageViewModel.ReturnType = null;

                SetDialogTimer(new DialogTimeoutMessage { Timeout = 4000 });
                SwitchDialog(typeof(DialogMessageControl));
            }));
        }

        /// <summary>
        /// The session's idle timeout is what puts the kiosk into the screen saver.
        /// </summary>
        private void SessionService_SessionIdleTimeout(object sender, EventArgs e) {
            StartScreenSaver();
        }

        /// <summary>
        /// Only the mouse handler reports activity while the screen saver is showing, so a key
        /// press alone does not report activity then.
        /// </summary>
        private void OnPreviewKeyDown() {
            if (_screenSaverEnabled) {
                return;
            }

            logger.Info("Key Down event detected");
            _sessionService.ActivityDetected(this, "KeyDown");
        }

        private void OnPreviewMouseDown() {
            // While the door is open, each press resets the timeout of a door switch that also
            // implements iToggleSwitch. A plain door switch is skipped.
            if (_doorSwitch.IsDoorOpen && _doorSwitch as iToggleSwitch is not null) {
                ((iToggleSwitch)_doorSwitch).ResetTimeout();
            }

            logger.Info("Mouse Down event detected, disable screen saver");
            _sessionService.ActivityDetected(this, "MouseDown");
        }

        private void OnToggleWindowTopmost() {
            // Flips the preference and applies it at once, so false becomes true for both
            // properties.
            WindowTopmost = SetWindowTopmost = !SetWindowTopmost;
        }

        /// <summary>
        /// Rebuilds the merged dictionaries from scratch in a fixed order: the base Default theme,
        /// an optional small-screen base, then the selected theme. In WPF, a key defined in a later
        /// merged dictionary wins over the same key in an earlier one. Each case also picks the
        /// main menu control; only Legacy uses LegacyMainMenuControl.
        /// </summary>
        private void ApplyTheme(themeTypes theme)
        {
            try
            {
                dictionaries.Clear();
                dictionaries.Add(new ResourceDictionary { Source = new Uri("Themes/Default.Theme.xaml", UriKind.Relative) });

                // Matches a work area whose width is exactly 1376 or whose height is at most 768.
                // For example, 1920×768 qualifies by height, 1376×1024 by width, and 1366×1024 by
                // neither.
                if (SystemParameters.WorkArea.Width == 1376 || SystemParameters.WorkArea.Height <= 768)
                {
                    dictionaries.Add(new ResourceDictionary { Source = new Uri("Themes/Goldfinger.Theme.xaml", UriKind.Relative) });
                }

                switch (theme)
                {
                    case themeTypes.SolroVio:
                        dictionaries.Add(Application.LoadComponent(new Uri("Themes/SolroVio.Theme.xaml", UriKind.Relative)) as ResourceDictionary);
                        CurrentMainMenu = new MainMenuControl();
                        logger.Info("MainViewModel - Loaded SolroVio Theme");
                        break;
                    case themeTypes.CybeNor:
                        dictionaries.Add(Application.LoadComponent(new Uri("Themes/CybeNor.Theme.xaml", UriKind.Relative)) as ResourceDictionary);
                        CurrentMainMenu = new MainMenuControl();
                        logger.Info("MainViewModel - Loaded CybeNor Theme");
                        break;
                    case themeTypes.TalveNo:
                        dictionaries.Add(Application.LoadComponent(new Uri("Themes/TalveNo.Theme.xaml", UriKind.Relative)) as ResourceDictionary);
                        CurrentMainMenu = new MainMenuControl();
                        logger.Info("MainViewModel - Loaded TalveNo Theme");
                        break;
                    case themeTypes.Legacy:
                        dictionaries.Add(Application.LoadComponent(new Uri("Themes/Legacy.Theme.xaml", UriKind.Relative)) as ResourceDictionary);
                        CurrentMainMenu = new LegacyMainMenuControl();
                        logger.Info("MainViewModel - Loaded Legacy Theme");
                        break;
                    // Default adds no theme dictionary because the base Default theme is already
                    // loaded.
                    case themeTypes.Default:
                        CurrentMainMenu = new MainMenuControl();
                        break;
                    // Reached by a themeTypes value outside the named cases, which is logged
                    // before falling back to MainMenuControl.
                    default:
                        logger.Error($"Unknown theme type {theme} entered - setting to Default");
                        CurrentMainMenu = new MainMenuControl();
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "MainViewModel - Load Theme - An unhandled exception has occurred - setting to default");
                CurrentMainMenu = new MainMenuControl();
                CurrentView = CurrentMainMenu;
            }
        }

        /// <summary>
        /// The activity string is matched by several independent checks, some exact and some with
        /// Contains, so one string can trigger more than one branch. Only Checkout and CashCheckout
        /// are mutually exclusive. A showing screen saver is left first, whatever the activity is.
        /// </summary>
        private void SessionService_SessionActivityDetected(object sender, string e) {
            if (_screenSaverEnabled) {
                ExitFromScreenSaver();
            }

            // Requires an exact match. The processing dialog gets a 5-second timeout.
            if (e == "StoredValueActivity - GetInfo") {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    SetDialogTimer(new DialogTimeoutMessage { Timeout = 5000 });
                    SwitchDialog(typeof(StoredValueManageProcessingControl));
                }));
            }

            // Plays the invalid-barcode sound and shows its dialog for the 2-second minimum.
            if (e.Contains("Invalid Barcode Scanned")) {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    App app = (App)App.Current;
                    app.MediaPlayer.Open(new Uri("Sounds/InvalidBarcode.wav", UriKind.Relative));
                    app.MediaPlayer.Play();

                    SetDialogTimer(new DialogTimeoutMessage { Timeout = 2000 });
                    SwitchDialog(typeof(InvalidBarcodeControl));
                }));
            }

            if (e.Contains("Fingerprint Lookup Failed")) {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    App app = (App)App.Current;
                    app.MediaPlayer.Open(new Uri("Sounds/InvalidFingerprint.wav", UriKind.Relative));
                    app.MediaPlayer.Play();

                    DialogMessageViewModel dv = SimpleIoc.Default.GetInstance<DialogMessageViewModel>();
                    // Both values are read before SetDialogTimer overwrites _dialogTimeout.
                    // ReturnType is null when the failure dialog is already open, so it does not
                    // return to itself; otherwise it is the open dialog's type, or null when none
                    // is open. The carried-over timeout is that dialog's full length, not its
                    // remaining time.
                    dv.ReturnType = CurrentDialogView?.GetType() == typeof(FingerprintLookupFailedControl) ? null : CurrentDialogView?.GetType();
                    dv.DialogTimeout = CurrentDialogView?.GetType() != null ? new DialogTimeoutMessage() { Timeout = _dialogTimeout } : null;

                    SetDialogTimer(new DialogTimeoutMessage { Timeout = 2000 });

                    SwitchDialog(typeof(FingerprintLookupFailedControl));
                }));
            }

            if (e == "Checkout") {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    // The order of checks matters. A device-driven client wins first, then a
                    // stored-value transaction, and credit is the fallback. The device-driven
                    // dialog carries no timeout, so OnSwitchDialogMessage stops the timer for it.
                    // The other two use the configured seconds, e.g. 30 becomes 30000 ms.
                    iCheckoutActivity ckout = _sessionService.GetActivity<iCheckoutActivity>(true);

                    if (_creditHandlerService.Client.DeviceDriven()) {
                        // Sent through the messenger instead of calling SwitchDialog, so
                        // OnSwitchDialogMessage, registered in Loaded, sets or stops the timer
                        // before switching.
                        MessengerInstance.Send(
                            new NotificationMessage<DialogWindowMessage>(
                                new DialogWindowMessage {
                                    UserControlType = typeof(CheckoutProcessingDeviceControl)
                                },
                                "CheckoutProcessingDevice")
                        );
                        return;
                    }

                    if (ckout.Transaction.IsStoredValue()) {
                        MessengerInstance.Send(
                            new NotificationMessage<DialogWindowMessage>(
                                new DialogWindowMessage {
                                    UserControlType = typeof(CheckoutProcessingStoredValueControl),
                                    DialogTimeout = new DialogTimeoutMessage() {
                                        Timeout = _transactionTimeoutSeconds * 1000
                                    }
                                },
                                "CheckoutProcessingStoredValue")
                        );
                        return;
                    }

                    MessengerInstance.Send(
                        new NotificationMessage<DialogWindowMessage>(
                            new DialogWindowMessage {
                                UserControlType = typeof(CheckoutProcessingCreditControl),
                                DialogTimeout = new DialogTimeoutMessage { Timeout = _transactionTimeoutSeconds * 1000 }
                            },
                            "CheckoutProcessingCredit")
                    );
                }));
            }else if (e == "CashCheckout") {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    iCashCheckoutActivity ckout = _sessionService.GetActivity<iCashCheckoutActivity>(true);
                    // The receipt view model receives the cash transaction before the receipt
                    // dialog is requested. That dialog is then shown for 10000 ms, which is 10
                    // ticks.
                    SimpleIoc.Default.GetInstance<ReceiptDisplayViewModel>().SetTransaction(ckout.Transaction);
                    DialogTimeoutMessage timeout = new()
                    {
                        Name = "ReceiptDisplay",
                        Timeout = 10000
                    };
                    DialogWindowMessage dialogWindowMessage = new DialogWindowMessage {
                        UserControlType = typeof(ReceiptDisplayControl),
                        DialogTimeout = timeout
                    };
                    MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(dialogWindowMessage, "ReceiptDisplay"));
                }));
            }

            // Uses the same sound as an invalid barcode, with its own dialog and the 2-second
            // minimum timeout.
            if (e.Contains("ProductTempLocked")) {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    App app = (App)App.Current;
                    app.MediaPlayer.Open(new Uri("Sounds/InvalidBarcode.wav", UriKind.Relative));
                    app.MediaPlayer.Play();

                    SetDialogTimer(new DialogTimeoutMessage { Timeout = 2000 });
                    SwitchDialog(typeof(ProductTempLockedControl));
                }));
            }	
        }

        /// <summary>
        /// Closes any dialog and stops its countdown but leaves the main view unchanged.
        /// </summary>
        private void SessionService_SessionTimeout(object sender, EventArgs e) {
            logger.Info("Session Service Timeout - Closing Dialogues, Starting Screen Saver Timer");
            Application.Current.Dispatcher.Invoke(new Action(() => {
                StopDialogTimer();
                CloseDialog();
            }));
        }

        /// <summary>
        /// Takes a Type passed as object and creates a fresh instance, unless a view of that type
        /// is already showing. Returning to the main menu by CurrentMainMenu.GetType() therefore
        /// shows a new control, not the instance ApplyTheme created.
        /// </summary>
        private void SwitchView(object obj) {
            if (_currentView.GetType() != (Type)obj) {
                CurrentView = (UserControl)Activator.CreateInstance((Type)obj);
            }
        }

        /// <summary>
        /// A timer is set only when the message names both a control type and a timeout; otherwise
        /// the countdown is stopped. A message with a null type then closes any open dialog through
        /// SwitchDialog.
        /// </summary>
        private void OnSwitchDialogMessage(NotificationMessage<DialogWindowMessage> dialogueMessage) {
            if (dialogueMessage.Content.UserControlType != null && dialogueMessage.Content.DialogTimeout != null) {
                DialogTimeoutMessage timeout = dialogueMessage.Content.DialogTimeout;
                logger.Info($"OnSwitchDialogueMessage - {dialogueMessage.Content.UserControlType?.Name ?? "null"} Timeout: {timeout.Timeout}");
                SetDialogTimer(timeout);
            } else {
                logger.Info($"OnSwitchDialogueMessage - {dialogueMessage.Content.UserControlType?.Name ?? "null"} Timeout: No");
                StopDialogTimer();
            }
            
            SwitchDialog(dialogueMessage.Content.UserControlType);
        }

        /// <summary>
        /// With a null type, an open dialog is closed and no dialog means nothing happens. A type
        /// equal to the open dialog's type does nothing, so that dialog keeps its state. Any other
        /// type replaces the dialog with a new instance and makes it visible.
        /// </summary>
        public void SwitchDialog(Type userControl) {

            if (CurrentDialogView != null && userControl is null) {
                CloseDialog();
                return;
            }

            if (userControl is not null) {
                if (CurrentDialogView == null || CurrentDialogView.GetType() != userControl) {
                    CurrentDialogView = (UserControl)Activator.CreateInstance(userControl);
                    ShowDialog();
                }
            }
        }

        /// <summary>
        /// Visibility is only raised when there is a dialog view to show.
        /// </summary>
        private void ShowDialog() {
            if(CurrentDialogView != null) {
                DialogVisible = Visibility.Visible;
            }
        }

        /// <summary>
        /// Wrapped in Dispatcher.Invoke, so it can be called from timer, device and session event
        /// threads as well as from the UI thread.
        /// </summary>
        private void CloseDialog() {
            Application.Current.Dispatcher.Invoke(new Action(() => {
                DialogVisible = Visibility.Collapsed;
                CurrentDialogView = null;
                StopDialogTimer();
            }));
        }

        /// <summary>
        /// Stops any running countdown first, then enforces a 2000 ms floor: 0 or 1500 becomes
        /// 2000, while 5000 stays 5000. The dialog then closes after 5 ticks.
        /// </summary>
        private void SetDialogTimer(DialogTimeoutMessage timeout) {
            StopDialogTimer();
            if (timeout.Timeout < 2000) {
                _dialogTimeout = 2000;
            } else {
                _dialogTimeout = timeout.Timeout;
            }

            logger.Info($"MainViewModel - SetDialogTimer {_dialogTimeout}");
            _currentDialogTimeout = _dialogTimeout;
            _dialogTimer.Start();
        }

        /// <summary>
        /// Does nothing when the timer is not running. Otherwise it resets the remaining time to
        /// the full length, so the next start counts down from the top.
        /// </summary>
        private void StopDialogTimer() {
            if (!_dialogTimer.Enabled) 
                return;
            
            logger.Info($"Main StopDialogueTimer - Current dialog {_currentDialogTimeout}/{_dialogTimeout} ms remaining");
            _dialogTimer.Stop();
            _currentDialogTimeout = _dialogTimeout;
        }

        /// <summary>
        /// Fires once the remaining time drops below 1000, so the timeout rounds down to whole
        /// ticks. With 4000 the values go 3000, 2000, 1000, then 0 on the fourth tick; 2500 goes
        /// 1500, then 500 and fires on the second tick. The message is sent from the timer's
        /// thread.
        /// </summary>
        private void DialogTimer_Elapsed(object sender, ElapsedEventArgs e) {
            _currentDialogTimeout -= 1000;
            if (_currentDialogTimeout >= 1000) 
                return;
            
            logger.Info("MainViewModel - DialogueTimerElapsed - Sending TimeoutMessage");
            StopDialogTimer();
            MessengerInstance.Send(new NotificationMessage<DialogTimeoutMessage>(new DialogTimeoutMessage(), "DialogueTimedOut"));
        }

        /// <summary>
        /// Opens the manual barcode dialog only when it is not already open. No timer is set here,
        /// so a countdown already running for an earlier dialog keeps running.
        /// </summary>
        private void ManualBarcode() {
            // ReSharper disable once InvertIf
            if (CurrentDialogView is null || CurrentDialogView.GetType() != typeof(ManualBarcodeControl)) {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    SwitchDialog(typeof(ManualBarcodeControl));
                }));
            }
        }

        /// <summary>
        /// Remembers where to return before switching: the main menu instead of the operator menu,
        /// otherwise the current view. When the screen saver is already showing, PrevCurrentView is
        /// left alone so it never points at the screen saver itself.
        /// </summary>
        private void StartScreenSaver() {
            CloseDialog();

            _screenSaverEnabled = true;

            if (CurrentView.GetType() != typeof(ScreenSaverControl)) {
                if (_currentView.GetType() == typeof(OperatorMenuControl)) {
                    PrevCurrentView = CurrentMainMenu;
                } else {
                    PrevCurrentView = CurrentView;
                }

                Application.Current.Dispatcher.Invoke(new Action(() => { SwitchView(typeof(ScreenSaverControl)); }));
            }
        }

        /// <summary>
        /// Restores a new instance of the remembered view type, not the earlier instance.
        /// </summary>
        private void ExitFromScreenSaver() {
            _screenSaverEnabled = false;

            Application.Current.Dispatcher.Invoke(new Action(() => {
                SwitchView(PrevCurrentView.GetType());
            }));
        }

        private void OnExit() {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Clears the session's activities and closes any open dialog.
        /// </summary>
        private void OnReset() {
            _sessionService.ResetActivities();
            CloseDialog();
        }

        /// <summary>
        /// Opening the door closes any dialog and shows the operator menu, unless the operator menu
        /// or the device tests view is already showing. Unlike OnToggleOpMenu, this neither resets
        /// session activities nor changes the topmost state.
        /// </summary>
        private void DoorSwitch_DoorOpened(object sender, EventArgs e) {
            CloseDialog();

            if (CurrentView is not OperatorMenuControl && CurrentView is not AdminDeviceTestsControl) {
                Application.Current.Dispatcher.Invoke(new Action(() => { SwitchView(typeof(OperatorMenuControl)); }));
            }
        }

        /// <summary>
        /// Closing the door returns to the main menu only from the operator menu; other views,
        /// including device tests, stay as they are.
        /// </summary>
        private void DoorSwitch_DoorClosed(object sender, EventArgs e) {
            if (CurrentView is OperatorMenuControl) {
                Application.Current.Dispatcher.Invoke(new Action(() => { SwitchView(CurrentMainMenu.GetType()); }));
            }
        }

        /// <summary>
        /// The sound can be turned off by configuration, which defaults to on. This handler does
        /// nothing else with the scanned barcode.
        /// </summary>
        private void Bcs_BarcodeScanned(object sender, string e)
        {
            if (!_configurationService.GetValue(SettingNames.DEVICES_BARCODESCANNERPLAYSOUND, true)) 
                return;
            
            Application.Current.Dispatcher.Invoke(new Action(() => {
                App app = (App)App.Current;
                app.MediaPlayer.Open(new Uri("Sounds/Barcode.wav", UriKind.Relative));
                app.MediaPlayer.Play();
            }));
        }

        /// <summary>
        /// Only plays a confirmation sound; fingerprint lookup results arrive separately as session
        /// activity.
        /// </summary>
        private void FingerprintScanner_FingerprintScanned(object sender, FingerprintData fingerprintData) {
            Application.Current.Dispatcher.Invoke(new Action(() => {
                App app = (App)App.Current;
                app.MediaPlayer.Open(new Uri("Sounds/FingerprintScanned.wav", UriKind.Relative));
                app.MediaPlayer.Play();
            }));
        }

        /// <summary>
        /// Messenger entry point that ignores the message content and toggles like
        /// OperatorMenuCommand.
        /// </summary>
        private void OnToggleOpMenu(NotificationMessage<OperatorMenuMessage> msg) {
            OnToggleOpMenu();
        }

        /// <summary>
        /// Resets session activities in both directions. Leaving restores the topmost preference
        /// and shows a fresh main menu. Entering closes any dialog, asks the session for the
        /// operator menu activity, and forces WindowTopmost to false.
        /// </summary>
        private void OnToggleOpMenu() {
            _sessionService.ResetActivities();

            if (CurrentView is OperatorMenuControl) {
                SwitchView(CurrentMainMenu.GetType());
                WindowTopmost = SetWindowTopmost;
            } else {
                CloseDialog();
                _sessionService.GetActivity<iOperatorMenuActivity>(true);
                SwitchView(typeof(OperatorMenuControl));
                WindowTopmost = false;
            }
        }

        /// <summary>
        /// Every message empties the cart and closes any dialog. A named control type is shown, and
        /// the AdminMenuOpened alert is raised only when entering the admin main menu from a
        /// different view. A null type resets activities and returns to the main menu.
        /// </summary>
        private void OnToggleAdminMenu(NotificationMessage<AdministrativeMenuMessage> obj) {
            _shoppingCartService.EmptyCart();
            CloseDialog();

            if (obj.Content.UserControlType != null) {
                if (obj.Content.UserControlType == typeof(AdminMainMenuControl)
                    && CurrentView.GetType() != typeof(AdminMainMenuControl)) {
                    _sessionService.ActivityAlert("AdminMenuOpened", "");
                }

                if (obj.Content.UserControlType == typeof(AdminMainMenuControl)) {
                    // The admin main menu drops topmost unless the notification is
                    // ExitAdminMainMenu, which restores the preference. Other admin views restore
                    // the preference.
                    WindowTopmost = obj.Notification == "ExitAdminMainMenu" ? _setWindowTopmost : false;
                } else {
                    WindowTopmost = _setWindowTopmost;
                }

                if (CurrentView.GetType() != obj.Content.UserControlType) {
                    SwitchView(obj.Content.UserControlType);
                }
            } else {
                _sessionService.ResetActivities();
                SwitchView(CurrentMainMenu.GetType());
            }
        }

        /// <summary>
        /// The first request raises an alert, stops the session and stores the lock as true, which
        /// Loaded checks on the next start. A repeated request only re-issues the switch, which
        /// SwitchView ignores because the view is already showing.
        /// </summary>
        private void OnToggleOutOfService(NotificationMessage<OutOfServiceMessage> obj) {
            if (CurrentView.GetType() != typeof(OutOfServiceControl)) {
                _sessionService.ActivityAlert("OutOfService", "");
                _sessionService.Stop();
                _configurationService.SaveToDB(SettingNames.OUTOFSERVICELOCKENABLED, "true", true, false);
            }

            Application.Current.Dispatcher.Invoke(new Action(() => { SwitchView(typeof(OutOfServiceControl)); }));
        }
    }
}
