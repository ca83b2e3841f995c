/*
 * Drives the screen shown after credit is added to a stored-value account. On load it writes the
 * new balance into the receipt prompt, localizes the button labels, reads how long a displayed
 * receipt stays up, and starts listening for dialog timeout messages. On unload it resets the
 * prompt to a zero amount and stops listening. Yes, Email and SMS pass the shared Transaction to
 * the matching receipt view model from the SimpleIoc container, then send a dialog message naming
 * the control to show. When a timeout arrives, it sends an "ExitCreditReloadReceipt" dialog
 * message and completes the stored-value activity through the session service.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using SessionService;
using System.Windows;
using System.Windows.Input;
using ConfigurationService;
using System;

namespace Kiosk.Ui.ViewModel
{
    public class AddCreditSuccessViewModel : ViewModelBase
    {
        public ICommand ViewLoadedCommand { get; private set; }

        public ICommand ViewUnloadedCommand { get; private set; }
        public ICommand YesCommand { get; private set; }
        public ICommand NoCommand { get; private set; }
        public ICommand EmailCommand { get; private set; }
        public ICommand SMSCommand { get; private set; }

        private string addCreditReceiptText;
        public string AddCreditReceiptText
        {
            get
            {
                return addCreditReceiptText;
            }
            set
            {
                addCreditReceiptText = value;
                RaisePropertyChanged("AddCreditReceiptText");
            }
        }

        private string _yesText;
        private string _noText;
        private string _emailText;
        private string _sendSMSText;

        public string YesText
        {
            get
            {
                return _yesText;
            }
            set
            {
                _yesText = value;
                RaisePropertyChanged("YesText");
            }
        }

        public string NoText
        {
            get
            {
                return _noText;
            }
            set
            {
                _noText = value;
                RaisePropertyChanged("NoText");
            }
        }

        public string EmailText
        {
            get
            {
                return _emailText;
            }
            set
            {
                _emailText = value;
                RaisePropertyChanged("EmailText");
            }
        }

        public string SendSMSText
        {
            get
            {
                return _sendSMSText;
            }
            set
            {
                _sendSMSText = value;
                RaisePropertyChanged("SendSMSText");
            }
        }
        /// <summary>
        /// Must be set before the view loads, because ViewLoaded reads
        /// Transaction.StoredValueInfo.Balance without a null check. The same object is then handed
        /// to whichever receipt view model the customer picks.
        /// </summary>
        public CreditHandler.TransactionDto Transaction { get; set; }
        private iSessionService sessionService;
        private iLanguageService languageService;
        private iConfigurationService configuration;
        /// <summary>
        /// Seconds, never below 5 once ViewLoaded has run; Yes multiplies it by 1000 for the dialog
        /// timeout.
        /// </summary>
        private int displayReceiptTimeout;

        public AddCreditSuccessViewModel(iSessionService sessionService, iLanguageService lngSvc, iConfigurationService configuration)
        {
            this.sessionService = sessionService;
            this.languageService = lngSvc;
            this.configuration = configuration;
            this.ViewLoadedCommand = new GalaSoft.MvvmLight.CommandWpf.RelayCommand(ViewLoaded);
            this.ViewUnloadedCommand = new GalaSoft.MvvmLight.CommandWpf.RelayCommand(ViewUnloaded);
            this.YesCommand = new GalaSoft.MvvmLight.CommandWpf.RelayCommand(Yes);
            this.NoCommand = new GalaSoft.MvvmLight.CommandWpf.RelayCommand(No);
            this.EmailCommand = new GalaSoft.MvvmLight.CommandWpf.RelayCommand(Email);
            this.SMSCommand = new GalaSoft.MvvmLight.CommandWpf.RelayCommand(SMS);

            ((App)Application.Current).ServicesRestarted += AddCreditSuccessViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void AddCreditSuccessViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
        }
        /// <summary>
        /// Resets the prompt to a zero amount formatted as currency, so the last balance does not
        /// stay in the bound text after the view goes away. It also unregisters the timeout handler
        /// so timeouts sent later do not reach this view model.
        /// </summary>
        private void ViewUnloaded()
        {
            string receiptAmountText = languageService.GetValueToUpper("ADD_CASH_RECEIPT");
            decimal defAmount = 0;
            AddCreditReceiptText = string.Format(receiptAmountText, defAmount.ToString("c"));
            Messenger.Default.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);
        }

        void ViewLoaded()
        {
            AddCreditReceiptText = string.Format(languageService.GetValueToUpper("ADD_CASH_RECEIPT"),
                    Transaction.StoredValueInfo.Balance.ToString("c"));

            // Registered on every load and removed in ViewUnloaded, so the handler is active only
            // while the view is shown.
            Messenger.Default.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);
            // Uses 5 when the setting is missing, and the next line raises anything lower to 5: a
            // setting of 3 becomes 5, while 8 stays 8.
            displayReceiptTimeout = configuration.GetValue(SettingNames.DISPLAYRECEIPTTIMEOUT, 5);
            displayReceiptTimeout = displayReceiptTimeout >= 5 ? displayReceiptTimeout : 5;
            YesText = languageService.GetValueToUpper("YES");
            // If the application resources hold a "NO" entry, its string is used as the language
            // key; otherwise the literal "NO" is looked up.
            var noText = Application.Current.Resources["NO"] != null ? Application.Current.Resources["NO"].ToString() : "NO";
            NoText = languageService.GetValueToUpper(noText);
            EmailText = languageService.GetValueToUpper("EMAIL");
            SendSMSText = languageService.GetValueToUpper("SEND_TEXT_MESSAGE");
        }

        void Yes()
        {
            // The transaction is given to the receipt view model before the dialog message goes
            // out, so it is already there when the receipt control is shown. With the minimum
            // timeout of 5 seconds the dialog gets 5000.
            SimpleIoc.Default.GetInstance<ReceiptDisplayViewModel>().SetTransaction(Transaction);
            Messenger.Default.Send(
                new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage
                    {
                        UserControlType = typeof(ReceiptDisplayControl),
                        DialogTimeout = new DialogTimeoutMessage
                        {
                            Name = "ReceiptDisplay",
                            Timeout = displayReceiptTimeout * 1000
                        }
                    }, "ReceiptDisplay"));
        }

        /// <summary>
        /// Declining the receipt queries the account again, which returns to the stored-value
        /// info screen with the new balance.
        /// </summary>
        void No()
        {
            var activity = sessionService.GetActivity<iStoredValueActivity>(true);
            activity.GetInfo(true);
        }

        /// <summary>
        /// Acts on every DialogTimeoutMessage notification it receives and does not check the
        /// message's Name. It first sends the exit message and then completes the current
        /// stored-value activity.
        /// </summary>
        private void DialogTimedOut(NotificationMessage<DialogTimeoutMessage> obj)
        {
            Messenger.Default.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "ExitCreditReloadReceipt"));

            var activity = sessionService.GetActivity<iStoredValueActivity>(false);
            sessionService.Complete(activity);
        }

        void Email()
        {
            // Same hand-off as Yes, but the message sets no timeout.
            SimpleIoc.Default.GetInstance<ReceiptEmailViewModel>().Transaction = Transaction;
            Messenger.Default.Send(
                new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage
                    {
                        UserControlType = typeof(ReceiptEmailControl)
                    }, "EmailReceipt"));
        }

        void SMS()
        {
            // Mirrors Email, with the SMS receipt view model and control.
            SimpleIoc.Default.GetInstance<ReceiptSMSViewModel>().Transaction = Transaction;
            Messenger.Default.Send(
                new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage
                    {
                        UserControlType = typeof(ReceiptSMSControl)
                    }, "SMSReceipt"));
        }
    }
}
