/*
 * Builds the account menu for a stored-value card and routes each menu choice to its next dialog.
 * Each time the view loads, it fetches the current stored-value activity from the session service.
 * It then fills the balance text and sets each row's visibility from the bill validator,
 * fingerprint scanner, card reader, credit handler features and the card number prefix. The
 * command handlers read that activity's transaction, hand it to the target screen's view model or
 * activity, and ask the dialog window through the MvvmLight messenger to show the next control. A
 * dialog timeout message received while the view is loaded completes the activity and returns
 * home.
 */
using CreditHandler;
using DeviceService;
using DeviceService.Devices;
using FingerprintService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using LanguageService;
using SessionService;
using System;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Account menu for a stored-value card. It shows the balance and shows or hides each action
    /// according to the devices present, the card number prefix and the credit handler's features.
    /// </summary>
    public class StoredValueManageAccountViewModel : ViewModelBase
    {
        /// <summary>
        /// Compared with the first six characters of the stored-value card number to hide both the
        /// add credit and the redeem promo code rows.
        /// </summary>
        private static string QUADPREFIX = "585710";
        #region Private Fields
        /// <summary>
        /// Backing field for ManageFPCommand. The constructor leaves it unset, so it stays null
        /// until a load shows the fingerprint row.
        /// </summary>
        ICommand manageFPCommand;
        private string welcomeMsg;
        /// <summary>
        /// Bound row visibilities. Every rule in ViewLoaded sets them to Hidden rather than
        /// Collapsed, so in WPF a hidden row still takes up its space in the layout.
        /// </summary>
        private Visibility addCashRow;
        private Visibility addCreditRow;
        private Visibility manageFingerprintRow;
        private Visibility redeemPromoCodesRow;
        /// <summary>
        /// Label for the fingerprint button, holding either the register or the unregister text to
        /// match the command chosen in ViewLoaded.
        /// </summary>
        private string fingerprintRegistration;
        private string _addCashText;
        private string _addCreditText;
        private string _redeemPromoCodeText;
        private string _cancelText;

        /// <summary>
        /// These four services are replaced when the application restarts its services, but
        /// languageService below is never replaced.
        /// </summary>
        SessionService.iSessionService sessionService;
        DeviceService.iDeviceService deviceService;
        CreditHandler.iCreditHandlerService creditHandlerService;
        FingerprintService.iFingerprintService fingerprintService;
        /// <summary>
        /// Set on every ViewLoaded. Each command handler reads its Transaction, so the commands
        /// rely on the view having loaded first.
        /// </summary>
        iStoredValueActivity storedValueActivity;
        LanguageService.iLanguageService languageService;

        #endregion Private Fields

        #region Public Constructors

        public ICommand CancelCommand { get; private set; }

        public ICommand AddCashCommand { get; private set; }

        public ICommand AddCreditCommand { get; private set; }

        public ICommand RedeemPromoCodeCommand { get; private set; }

        /// <summary>
        /// Unlike the other commands, this one can change while the view is shown, so bindings must
        /// be told when it is replaced.
        /// </summary>
        public ICommand ManageFPCommand
        {
            get { return manageFPCommand; }
            private set
            {
                manageFPCommand = value;
                RaisePropertyChanged("ManageFPCommand");
            }
        }

        public ICommand ViewLoadedCommand { get; private set; }

        public ICommand ViewUnloadedCommand { get; private set; }

        public string WelcomeMsg
        {
            get
            {
                return welcomeMsg;
            }

            set
            {
                welcomeMsg = value;
                RaisePropertyChanged("WelcomeMsg");
            }
        }

        public Visibility AddCashRow
        {
            get
            {
                return addCashRow;
            }

            set
            {
                addCashRow = value;
                RaisePropertyChanged("AddCashRow");
            }
        }

        public Visibility AddCreditRow
        {
            get
            {
                return addCreditRow;
            }

            set
            {
                addCreditRow = value;
                RaisePropertyChanged("AddCreditRow");
            }
        }

        public Visibility ManageFingerprintRow
        {
            get
            {
                return manageFingerprintRow;
            }

            set
            {
                manageFingerprintRow = value;
                RaisePropertyChanged("ManageFingerprintRow");
            }
        }

        public Visibility RedeemPromoCodesRow
        {
            get
            {
                return redeemPromoCodesRow;
            }

            set
            {
                redeemPromoCodesRow = value;
                RaisePropertyChanged("RedeemPromoCodesRow");
            }
        }

        public string FingerprintRegistration
        {
            get
            {
                return fingerprintRegistration;
            }

            set
            {
                fingerprintRegistration = value;
                RaisePropertyChanged("FingerprintRegistration");
            }
        }

        public string AddCashText
        {
            get
            {
                return _addCashText;
            }

            set
            {
                _addCashText = value;
                RaisePropertyChanged("AddCashText");
            }
        }

        public string AddCreditText
        {
            get
            {
                return _addCreditText;
            }

            set
            {
                _addCreditText = value;
                RaisePropertyChanged("AddCreditText");
            }
        }

        public string RedeemPromoCodeText
        {
            get
            {
                return _redeemPromoCodeText;
            }

            set
            {
                _redeemPromoCodeText = value;
                RaisePropertyChanged("RedeemPromoCodeText");
            }
        }

        public string CancelText
        {
            get
            {
                return _cancelText;
            }

            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }

        /// <summary>
        /// Wires every command except ManageFPCommand, which ViewLoaded creates once it knows
        /// whether a fingerprint mapping exists.
        /// </summary>
        public StoredValueManageAccountViewModel(SessionService.iSessionService sessionService,
                                                 DeviceService.iDeviceService deviceService,
                                                 CreditHandler.iCreditHandlerService creditHandlerService, 
                                                 FingerprintService.iFingerprintService fingerprintService, LanguageService.iLanguageService lngSvc)
        {
            languageService = lngSvc;
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.creditHandlerService = creditHandlerService;
            this.fingerprintService = fingerprintService;
            CancelCommand = new RelayCommand(Cancel);
            AddCreditCommand = new RelayCommand(AddCredit);
            RedeemPromoCodeCommand = new RelayCommand(RedeemPromoCode);
            AddCashCommand = new RelayCommand(AddCash);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += StoredValueManageAccountViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void StoredValueManageAccountViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            // storedValueActivity is not refreshed here; it keeps the old service's activity until
            // the next ViewLoaded fetches it again.
            this.sessionService = ((App)Application.Current).SessionService;
            this.deviceService = ((App)Application.Current).DeviceService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
            this.fingerprintService = ((App)Application.Current).FingerprintService;
        }

        #endregion Public Constructors

        #region Private Methods
        /// <summary>
        /// Recomputes the whole menu on each load, because the session's activity, the devices and
        /// the card may differ from the previous visit.
        /// </summary>
        private void ViewLoaded()
        {
            // Registered only while the view is loaded; a dialog timeout then ends the activity
            // and returns home.
            Messenger.Default.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);

            // Fetched fresh each load; a null result leaves the balance and account id empty and
            // skips both prefix checks below.
            storedValueActivity = sessionService.GetActivity<iStoredValueActivity>();

            // These empty defaults also make the fingerprint row hide when there is no activity,
            // since string.IsNullOrEmpty(accountId) is then true.
            string balance = string.Empty;
            string accountId = string.Empty;
            if (storedValueActivity != null)
            {
                // With no StoredValueInfo the balance is null and the message shows an empty
                // value.
                balance = storedValueActivity.Transaction.StoredValueInfo?.Balance.ToString("c");
                accountId = storedValueActivity.Transaction.StoredValueInfo?.AccountId;
            }

            // The localized format receives the newline as {0} and the balance as {1}. For a
            // balance of 12.5 in a US culture, {1} becomes "$12.50".
            WelcomeMsg = string.Format(languageService.GetValueToUpper("STORED_VALUE_CARD_CURRENT_BALANCE"), Environment.NewLine, balance);

            // A mock bill validator means there is no real cash hardware, so add cash is hidden.
            if (deviceService.GetDevice<iBillValidator>() is MockBillValidator)
            {
                // Any other bill validator, including a null result, counts as real hardware and
                // leaves the row visible.
                AddCashRow = Visibility.Hidden;
            }
            else
            {
                AddCashRow = Visibility.Visible;
            }

            // Fingerprint management needs a real scanner, handler support and an account id. The
            // button then toggles between register and unregister depending on whether a mapping
            // exists.
            if (deviceService.GetDevice<iFingerprintScanner>() is MockFingerprintScanner || 
                !creditHandlerService.HasFingerprint() || string.IsNullOrEmpty(accountId))
            {
                ManageFingerprintRow = Visibility.Hidden;
            }
            else
            {
                // The mapping looked up by account id decides which of the two commands the button
                // gets.
                var accountMapping = fingerprintService.GetAccountFingerprint(accountId);

                if (accountMapping != null)
                {
                    FingerprintRegistration = string.Format(languageService.GetValueToUpper("FINGERPRINT_UNREGISTER"));
                    // The command is replaced on each load, which is why its setter raises
                    // property changed.
                    ManageFPCommand = new RelayCommand(UnregisterFingerprint);
                }
                else
                {
                    FingerprintRegistration = string.Format(languageService.GetValueToUpper("FINGERPRINT_REGISTER"));
                    // No mapping was found, so the button starts registration through
                    // RegisterFingerprint.
                    ManageFPCommand = new RelayCommand(RegisterFingerprint);
                }
                ManageFingerprintRow = Visibility.Visible;
            }

            // Fetched before the add credit check, which tests it only when the client is not a
            // CastlesPay.
            iCardReader device = deviceService.GetDevice<iCardReader>();
            // With a CastlesPay client, add credit is always shown. Otherwise it is hidden for a
            // mock or not-ready reader, or when the card number starts with QUADPREFIX.
            if ((!(creditHandlerService.Client is CastlesPay) ) && (
                device is MockCardReader || !device.Status() || //Only Castles CardReader can Add Credit
                (storedValueActivity != null && (TransactionDtoExtensions.GetStoredValueCardNumber(storedValueActivity.Transaction)).Substring(0, 6).Equals(QUADPREFIX))))
            {
                // Because && and || short-circuit, the prefix test runs only for a non-CastlesPay
                // client whose reader is real and reports ready.
                AddCreditRow = Visibility.Hidden;
            } else
            {
                AddCreditRow = Visibility.Visible;
            }

            // Promo codes are hidden when the handler has none, or for cards with the QUADPREFIX
            // prefix.
            if (!creditHandlerService.HasPromotionCodes() || 
                (storedValueActivity != null && (TransactionDtoExtensions.GetStoredValueCardNumber(storedValueActivity.Transaction)).Substring(0, 6).Equals(QUADPREFIX)))
            {
                // The HasPromotionCodes check comes first, so the card number is read only when
                // the handler does offer promotion codes.
                RedeemPromoCodesRow = Visibility.Hidden;
            }
            else
            {
                RedeemPromoCodesRow = Visibility.Visible;
            }
            // Button labels are loaded on every ViewLoaded, so a language change shows up on the
            // next visit to the menu.
            AddCashText = languageService.GetValueToUpper("ADD_CASH");
            AddCreditText = languageService.GetValueToUpper("ADD_CREDIT");
            RedeemPromoCodeText = languageService.GetValueToUpper("REDEEM_PROMO_CODE");
            CancelText = languageService.GetValueToUpper("CANCEL");
        }

        /// <summary>
        /// Unregistering stops timeouts raised after the menu is gone from completing this
        /// activity. Clearing WelcomeMsg keeps an old balance from flashing when the menu is shown
        /// again.
        /// </summary>
        private void ViewUnloaded()
        {
            Messenger.Default.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);            
            WelcomeMsg = string.Empty;
        }

        /// <summary>
        /// After the activity is completed, the message carries no control type and no timeout,
        /// under the "Cancel" notification.
        /// </summary>
        private void Cancel()
        {
            // Ends the stored-value activity before the dialog closes.
            sessionService.Complete(storedValueActivity);
            // The dialog window picks the control to show from UserControlType; here it is null.
            Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                new DialogWindowMessage()
                                {
                                    DialogTimeout = null,
                                    UserControlType = null
                                }, "Cancel"));
        }

        /// <summary>
        /// Opens the add cash screen with no timeout. That screen sends back to this menu, with a
        /// 10 second timeout, when Done is pressed with nothing inserted.
        /// </summary>
        private void AddCash()
        {
            // The target view model is handed the transaction before its dialog opens, because its
            // ViewLoaded reads it.
            SimpleIoc.Default.GetInstance<StoredValueAddCashViewModel>().InfoTransaction = storedValueActivity.Transaction;
            // No timeout is attached, so this message does not set a timeout for the add cash
            // dialog.
            Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                new DialogWindowMessage()
                                {
                                    DialogTimeout = null,
                                    UserControlType = typeof(View.StoredValueAddCashControl)
                                }, "StoredValueAddCash"));
        }

        /// <summary>
        /// Follows the same handoff as AddCash: the transaction is set on the singleton view model
        /// from SimpleIoc before its control is requested.
        /// </summary>
        private void AddCredit()
        {
            // The instance is fetched from SimpleIoc, so it is the one the add credit control
            // binds to, as long as the view takes its view model from the same container.
            SimpleIoc.Default.GetInstance<StoredValueAddCreditViewModel>().InfoTransaction = storedValueActivity.Transaction;
            Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                new DialogWindowMessage()
                                {
                                    DialogTimeout = null,
                                    UserControlType = typeof(View.StoredValueAddCreditControl)
                                }, "StoredValueAddCredit"));
        }

        /// <summary>
        /// Same pattern as AddCash, passing the current transaction to the promo code screen, which
        /// is shown with no timeout.
        /// </summary>
        private void RedeemPromoCode()
        {
            SimpleIoc.Default.GetInstance<RedeemPromoCodeViewModel>().InfoTransaction = storedValueActivity.Transaction;
            Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                new DialogWindowMessage()
                                {
                                    DialogTimeout = null,
                                    UserControlType = typeof(View.RedeemPromoCodeControl)
                                }, "RedeemPromoCode"));
        }

        /// <summary>
        /// Registration gives the transaction to the registration view model, whereas
        /// unregistration below gives it to the registration activity.
        /// </summary>
        private void RegisterFingerprint()
        {
            // Set before the message is sent so the registration screen has the account data when
            // it loads.
            SimpleIoc.Default.GetInstance<FingerprintRegistrationViewModel>().InfoTransaction = storedValueActivity.Transaction;

            // USAT clients get the registration screen variant that includes a zip code.
            Type userControl = creditHandlerService.Client is USAT ? 
                                            typeof(View.FingerprintRegistrationZipcodeControl) : 
                                            typeof(View.FingerprintRegistrationControl);

            // Both registration variants are sent under the same "FingerprintRegistration"
            // notification; only the control type differs.
            Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                new DialogWindowMessage()
                                {
                                    DialogTimeout = null,
                                    UserControlType = userControl
                                }, "FingerprintRegistration"));
        }

        /// <summary>
        /// Unregistering skips the data-entry screen and goes straight to the processing screen,
        /// with Register set to false.
        /// </summary>
        private void UnregisterFingerprint()
        {
            // Sets the processing screen to unregister mode before it opens.
            SimpleIoc.Default.GetInstance<FingerprintRegistrationProcessingViewModel>().Register = false;

            // The activity is taken from the session and given the transaction before the
            // processing dialog opens, so it can work on the right account.
            var activity = sessionService.GetActivity<iStoredValueFingerprintRegistrationActivity>();
            activity.SetInfoTransaction(storedValueActivity.Transaction);
            
            // A 10 second timeout is attached, unlike the other dialogs opened from this menu.
            Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                new DialogWindowMessage()
                                {
                                    DialogTimeout = new DialogTimeoutMessage() { Timeout = 10000 },
                                    UserControlType = typeof(View.FingerprintRegistrationProcessingControl)
                                }, "FingerprintRegistration"));
        }

        /// <summary>
        /// Completes the activity and returns home on the UI thread, since the timeout message may
        /// arrive from another thread.
        /// </summary>
        public void DialogTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            // Runs for every NotificationMessage<DialogTimeoutMessage> sent while this view is
            // registered, whatever its notification text, because the registration carries no
            // token.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Completes the activity captured at the last load, then asks the dialog window to
                // show no control under "ReturnHome".
                sessionService.Complete(storedValueActivity);            
                Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                        new DialogWindowMessage()
                                        {
                                            DialogTimeout = null,
                                            UserControlType = null
                                        }, "ReturnHome"));
            });
        }

        #endregion Private Methods
    }
}
