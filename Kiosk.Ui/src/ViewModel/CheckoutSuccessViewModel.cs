/*
 * Builds the text for the screen shown after a successful checkout and opens the receipt dialogs
 * from it. Loading the view registers for dialog timeout messages, reads the receipt display
 * timeout, builds the thank-you or remaining-balance message from Transaction and gives the
 * transaction to the shared receipt display view model. The Yes, Email and SMS commands hand the
 * same transaction to the receipt view model they open, then ask for that dialog through a
 * messenger notification; No, OK and a timeout send the close notification. Unloading the view
 * drops the timeout registration, so a timeout only reaches this screen while it is shown.
 */
using ConfigurationService;
using CreditHandler;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using SessionService;
using System;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Shown after a successful checkout, either as CheckoutSuccessControl (thank-you message and
    /// the receipt choices) or, when receipts are not optional, as CheckoutSuccessReceiptControl
    /// (the receipt itself). Transaction must be set before the dialog opens; the dialog timeout
    /// closes it and ends the session.
    /// </summary>
    public class CheckoutSuccessViewModel : ViewModelBase
    {
        #region Private Variables
        private string _checkoutSuccessMessage;
        private string _receiptQuestionText;
        private string _yesText;
        private string _noText;
        private string _emailText;
        private string _sendSMSText;
        private string _okText;
        /// <summary>
        /// Seconds the receipt display dialog stays open; read again on every load, never below 5,
        /// and turned into milliseconds by Yes.
        /// </summary>
        private int displayReceiptTimeout;
        /// <summary>
        /// Replaced with the application's current instance when the services restart, so the
        /// reference must not be cached elsewhere.
        /// </summary>
        private iSessionService sessionService;
        private iCreditHandlerService creditHandlerService;
        private iLanguageService languageService;
        private iConfigurationService configuration;
        #endregion

        #region Public Properties
        public ICommand YesCommand { get; private set; }
        public ICommand NoCommand { get; private set; }
        public ICommand EmailCommand { get; private set; }
        public ICommand SMSCommand { get; private set; }
        public ICommand OKCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// The completed checkout; set by the processing screens before this dialog opens and
        /// handed on to the receipt screens.
        /// </summary>
        public TransactionDto Transaction { get; set; }

        public string CheckoutSuccessMessage
        {
            get { return _checkoutSuccessMessage; }
            set { _checkoutSuccessMessage = value; RaisePropertyChanged("CheckoutSuccessMessage"); }
        }

        public string ReceiptQuestionText
        {
            get { return _receiptQuestionText; }
            set { _receiptQuestionText = value; RaisePropertyChanged("ReceiptQuestionText"); }
        }

        public string YesText
        {
            get { return _yesText; }
            set { _yesText = value; RaisePropertyChanged("YesText"); }
        }

        public string NoText
        {
            get { return _noText; }
            set { _noText = value; RaisePropertyChanged("NoText"); }
        }

        public string EmailText
        {
            get { return _emailText; }
            set { _emailText = value; RaisePropertyChanged("EmailText"); }
        }

        public string SendSMSText
        {
            get { return _sendSMSText; }
            set { _sendSMSText = value; RaisePropertyChanged("SendSMSText"); }
        }

        public string OKText
        {
            get { return _okText; }
            set { _okText = value; RaisePropertyChanged("OKText"); }
        }
        #endregion

        #region Constructor
        public CheckoutSuccessViewModel(iSessionService sessionService, iCreditHandlerService creditHandlerService,
                                        iLanguageService lngSvc, iConfigurationService configuration)
        {
            this.sessionService = sessionService;
            this.creditHandlerService = creditHandlerService;
            this.languageService = lngSvc;
            this.configuration = configuration;
            YesCommand = new RelayCommand(Yes);
            // No and OK both just close the screen; only a timeout also resets the session.
            NoCommand = new RelayCommand(Close);
            EmailCommand = new RelayCommand(Email);
            SMSCommand = new RelayCommand(SMS);
            OKCommand = new RelayCommand(Close);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += CheckoutSuccessViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void CheckoutSuccessViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            // Only the session and credit handler services are swapped; the language and
            // configuration services keep the instances given to the constructor.
            this.sessionService = ((App)Application.Current).SessionService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
        }
        #endregion

        #region Private Methods
        private void ViewLoaded()
        {
            // Paired with the Unregister in ViewUnloaded, so the handler is live only while the
            // view is loaded.
            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);

            // Defaults to 5 when the setting is missing; the next line raises anything lower to 5,
            // so a setting of 2 gives 5 and a setting of 12 stays 12.
            displayReceiptTimeout = configuration.GetValue(SettingNames.DISPLAYRECEIPTTIMEOUT, 5);
            displayReceiptTimeout = displayReceiptTimeout >= 5 ? displayReceiptTimeout : 5;

            // A stored-value purchase reports the remaining balance; any other payment is thanked.
            decimal total = Transaction.GetGrandTotal();
            // StoredValueInfo is checked as well because its Balance is read below; a stored-value
            // transaction without it gets the plain thank-you.
            if (Transaction.IsStoredValue() && Transaction.StoredValueInfo != null)
            {
                // Offline purchases use their own language key, so the text can differ when the
                // payment was not confirmed online.
                string message = languageService.GetValueToUpper(Transaction.Offline ? "CHECKOUT_SUCCESS_MESSAGE_OFFLINE" : "CHECKOUT_SUCCESS_MESSAGE");
                // The fallback text is used when the language lookup returns null; {0} is the
                // total, {1} the stored value name and {2} the balance, each in the current
                // culture's currency format, so a total of 4.5 shows as $4.50 under en-US.
                CheckoutSuccessMessage = string.Format(message ?? "THANK YOU FOR PURCHASING {0} WITH {1}. YOUR REMAINING BALANCE IS {2}.",
                                                       total.ToString("c"), creditHandlerService.GetStoredValueName(), Transaction.StoredValueInfo.Balance.ToString("c"));
            }
            else
            {
                CheckoutSuccessMessage = languageService.GetValueToUpper("THANK_YOU");
            }

            // The transaction is handed over here too, so the receipt control can show it on this
            // screen without waiting for Yes.
            ReceiptQuestionText = languageService.GetValueToUpper("RECEIPT_LABEL");
            // CheckoutSuccessReceiptControl shows the receipt through the receipt display.
            SimpleIoc.Default.GetInstance<ReceiptDisplayViewModel>().SetTransaction(Transaction);

            // The labels are reread on every load, so a language change since the last checkout
            // shows up.
            YesText = languageService.GetValueToUpper("YES");
            NoText = languageService.GetValueToUpper("NO");
            EmailText = languageService.GetValueToUpper("EMAIL");
            SendSMSText = languageService.GetValueToUpper("SEND_TEXT_MESSAGE");
            OKText = languageService.GetValueToUpper("OK");
        }

        private void ViewUnloaded()
        {
            // The handler must be removed with the same recipient and delegate that were
            // registered on load.
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);
        }

        /// <summary>
        /// The checkout is over when the success screen times out, so the session goes back to
        /// idle.
        /// </summary>
        private void DialogTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            // The timeout message may arrive off the UI thread; Invoke runs the close and the
            // reset on the dispatcher and waits for them to finish.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Close();
                // Runs after the close request, so the session goes back to idle once the dialog
                // has been asked to go away.
                sessionService.ResetActivities();
            });
        }

        private void Yes()
        {
            // The transaction is set again just before the receipt display opens, so the display
            // shows this checkout.
            SimpleIoc.Default.GetInstance<ReceiptDisplayViewModel>().SetTransaction(Transaction);
            // The timeout is named ReceiptDisplay and given in milliseconds; the 5-second minimum
            // gives 5000.
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage
                {
                    UserControlType = typeof(ReceiptDisplayControl),
                    DialogTimeout = new DialogTimeoutMessage { Name = "ReceiptDisplay", Timeout = displayReceiptTimeout * 1000 }
                }, "ReceiptDisplay"));
        }

        private void Email()
        {
            // The email screen reads its transaction from the shared view model instance, so this
            // must be set before the message is sent.
            SimpleIoc.Default.GetInstance<ReceiptEmailViewModel>().Transaction = Transaction;
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage { UserControlType = typeof(ReceiptEmailControl) }, "EmailReceipt"));
        }

        private void SMS()
        {
            // Set before the message for the same reason as in Email.
            SimpleIoc.Default.GetInstance<ReceiptSMSViewModel>().Transaction = Transaction;
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage { UserControlType = typeof(ReceiptSMSControl) }, "SMSReceipt"));
        }

        private void Close()
        {
            // The message body is empty; the CloseCheckoutSuccess token is all the listener needs.
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "CloseCheckoutSuccess"));
        }
        #endregion
    }
}
