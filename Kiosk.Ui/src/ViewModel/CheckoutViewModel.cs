/*
 * Drives the checkout screen: it shows the cart total and offers the payment methods the credit
 * handler and the configuration allow. Every load fetches the checkout activity from the session
 * service, subscribes to its card read errors and rebuilds the labels and visibilities, and
 * unloading removes that subscription again. A card read error opens a short message dialog that
 * returns to this screen. Cash and Cancel both complete the checkout activity before they ask for
 * the next dialog through the messenger, so the activity field must have been set by a load before
 * either command runs. Service references are replaced when the application restarts its services.
 */
using ConfigurationService;
using CreditHandler;
using DeviceService.Devices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using SessionService;
using ShoppingCartService;
using System;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Checkout dialog: shows the cart total and the ways to pay. Focusing the checkout activity
    /// arms the card reader, barcode scanner and fingerprint scanner; the payment itself is started
    /// by the activity when one of them reads. Cash, when allowed, goes to the cash checkout.
    /// </summary>
    public class CheckoutViewModel : ViewModelBase
    {
        #region Private Variables
        private string _checkoutText;
        private string _cartTotalText;
        private string _swipeCardText;
        private string _scanBarcodeText;
        private string _scanFingerprintText;
        private string _tapCardText;
        private string _cashText;
        private string _cancelText;
        private Visibility _scanBarcodeVisibility;
        private Visibility _scanFingerprintVisibility;
        private Visibility _tapCardVisibility;
        private Visibility _cashVisibility;
        /// <summary>
        /// Set on each load and used by ViewUnloaded, Cash and Cancel; it stays null until the view
        /// has loaded once.
        /// </summary>
        private iCheckoutActivity checkoutActivity;
        private iSessionService sessionService;
        private iCreditHandlerService creditHandlerService;
        private iShoppingCartService shoppingCartService;
        private iLanguageService languageService;
        /// <summary>
        /// Read for the cart total and for the cash checkout setting.
        /// </summary>
        private iConfigurationService configuration;
        #endregion

        #region Public Properties
        public ICommand CashCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public string CheckoutText
        {
            get { return _checkoutText; }
            set { _checkoutText = value; RaisePropertyChanged("CheckoutText"); }
        }

        public string CartTotalText
        {
            get { return _cartTotalText; }
            set { _cartTotalText = value; RaisePropertyChanged("CartTotalText"); }
        }

        public string SwipeCardText
        {
            get { return _swipeCardText; }
            set { _swipeCardText = value; RaisePropertyChanged("SwipeCardText"); }
        }

        public string ScanBarcodeText
        {
            get { return _scanBarcodeText; }
            set { _scanBarcodeText = value; RaisePropertyChanged("ScanBarcodeText"); }
        }

        public string ScanFingerprintText
        {
            get { return _scanFingerprintText; }
            set { _scanFingerprintText = value; RaisePropertyChanged("ScanFingerprintText"); }
        }

        public string TapCardText
        {
            get { return _tapCardText; }
            set { _tapCardText = value; RaisePropertyChanged("TapCardText"); }
        }

        public string CashText
        {
            get { return _cashText; }
            set { _cashText = value; RaisePropertyChanged("CashText"); }
        }

        public string CancelText
        {
            get { return _cancelText; }
            set { _cancelText = value; RaisePropertyChanged("CancelText"); }
        }

        public Visibility ScanBarcodeVisibility
        {
            get { return _scanBarcodeVisibility; }
            set { _scanBarcodeVisibility = value; RaisePropertyChanged("ScanBarcodeVisibility"); }
        }

        public Visibility ScanFingerprintVisibility
        {
            get { return _scanFingerprintVisibility; }
            set { _scanFingerprintVisibility = value; RaisePropertyChanged("ScanFingerprintVisibility"); }
        }

        public Visibility TapCardVisibility
        {
            get { return _tapCardVisibility; }
            set { _tapCardVisibility = value; RaisePropertyChanged("TapCardVisibility"); }
        }

        public Visibility CashVisibility
        {
            get { return _cashVisibility; }
            set { _cashVisibility = value; RaisePropertyChanged("CashVisibility"); }
        }
        #endregion

        #region Constructor
        public CheckoutViewModel(iSessionService sessionService, iCreditHandlerService creditHandlerService, iShoppingCartService shoppingCartService,
                                 iLanguageService lngSvc, iConfigurationService configuration)
        {
            this.sessionService = sessionService;
            this.creditHandlerService = creditHandlerService;
            this.shoppingCartService = shoppingCartService;
            this.languageService = lngSvc;
            this.configuration = configuration;
            // Only cash and cancel are commands; card, barcode, fingerprint and tap payments start
            // from the devices through the checkout activity.
            CashCommand = new RelayCommand(Cash);
            CancelCommand = new RelayCommand(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += CheckoutViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void CheckoutViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            // The language and configuration services are not swapped, and checkoutActivity still
            // points at the activity from the last load until the view loads again.
            this.sessionService = ((App)Application.Current).SessionService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
            this.shoppingCartService = ((App)Application.Current).ShoppingCartService;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Runs on every load, including the return from a card read error, so the activity is
        /// focused (and its devices armed) again each time.
        /// </summary>
        private void ViewLoaded()
        {
            // A fresh lookup on every load keeps the field on the activity the session currently
            // holds.
            checkoutActivity = sessionService.GetActivity<iCheckoutActivity>(true);
            // ViewUnloaded removes this handler from whichever activity this load stored, so a
            // load and an unload must stay paired.
            checkoutActivity.CardReadError += CheckoutActivity_CardReadError;

            // The total comes from the cart with the configuration passed in; it is formatted in
            // the current culture's currency, so 12.5 shows as $12.50 under en-US after the
            // CART_TOTAL label.
            decimal total = shoppingCartService.GetShoppingCart().GetShoppingCartTotal(configuration).Total;

            CheckoutText = languageService.GetValueToUpper("CHECKOUT");
            CartTotalText = languageService.GetValueToUpper("CART_TOTAL") + " " + total.ToString("c");
            SwipeCardText = languageService.GetValueToUpper("BLANK");
            ScanBarcodeText = languageService.GetValueToUpper("BARCODE");
            ScanFingerprintText = languageService.GetValueToUpper("SCAN_FINGERPRINT");
            // The tap option is labelled with the APPLE_GOOGLE_PAY language key.
            TapCardText = languageService.GetValueToUpper("APPLE_GOOGLE_PAY");
            CashText = languageService.GetValueToUpper("CASH");
            CancelText = languageService.GetValueToUpper("CANCEL");

            // Only the ways the credit handler client takes are offered.
            ScanBarcodeVisibility = creditHandlerService.HasBarcodePayment() ? Visibility.Visible : Visibility.Collapsed;
            // Collapsed hides the option and also frees its space in the layout, unlike Hidden.
            ScanFingerprintVisibility = creditHandlerService.HasFingerprint() ? Visibility.Visible : Visibility.Collapsed;
            TapCardVisibility = creditHandlerService.HasNFC() ? Visibility.Visible : Visibility.Collapsed;
            // Cash is offered only when the setting is present and true; a missing setting
            // defaults to false.
            CashVisibility = configuration.GetValue(SettingNames.CREDITHANDLER_ALLOWCASHCHECKOUT, false) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ViewUnloaded()
        {
            // Unsubscribing here stops a read error from a later checkout opening a dialog over
            // some other screen.
            checkoutActivity.CardReadError -= CheckoutActivity_CardReadError;
        }

        /// <summary>
        /// The read error is shown for three seconds, after which the dialog returns to this
        /// screen.
        /// </summary>
        private void CheckoutActivity_CardReadError(object sender, CardReadErrorTypes e)
        {
            // The error is raised by the activity and may come from a device thread; Invoke runs
            // the dialog work on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                DialogMessageViewModel viewModel = SimpleIoc.Default.GetInstance<DialogMessageViewModel>();
                // The error type's enum name is used as the language key; when no translation is
                // found the English fallback is shown.
                viewModel.DialogMessage = languageService.GetValueToUpper(e.ToString()) ?? "Unknown Card Read Error";
                // ReturnType tells the message dialog which control to show once it closes, which
                // is what brings the user back to checkout and reloads it.
                viewModel.ReturnType = typeof(CheckoutControl);

                // The timeout has no name and lasts 3000 ms, the three seconds the error is shown.
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage
                    {
                        UserControlType = typeof(DialogMessageControl),
                        DialogTimeout = new DialogTimeoutMessage { Timeout = 3000 }
                    }, "CardReadError"));
            });
        }

        /// <summary>
        /// The card checkout is completed first, so it does not take focus back after the cash
        /// checkout; the cash screen focuses the cash checkout activity, which begins its purchase.
        /// </summary>
        private void Cash()
        {
            sessionService.Complete(checkoutActivity);
            // The empty message carries only the control to show; the CashCheckout token routes
            // it.
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage { UserControlType = typeof(CashCheckoutControl) }, "CashCheckout"));
        }

        /// <summary>
        /// Completing the checkout hands focus back to shopping, with the cart as it was.
        /// </summary>
        private void Cancel()
        {
            sessionService.Complete(checkoutActivity);
            // The CancelCheckout token alone tells the listener to close the dialog.
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "CancelCheckout"));
        }
        #endregion
    }
}
