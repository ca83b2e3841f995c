/*
 * Takes the phone number the customer typed and keeps only its digits. When the number passes the
 * check, it queues the receipt of Transaction through ReceiptDisplayViewModel and opens a success
 * dialog; otherwise it passes the typed text to the validation-failure view model and opens that
 * dialog. Labels are refilled from the language service each time the view loads. Transaction is
 * passed on as it stands, so it must be set before Send runs. Each screen change goes out through
 * the messenger with a token naming the dialog.
 */
using ConfigurationService;
using CreditHandler;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Database;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using System.Linq;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Receipt by text message: the number typed into TbCustomerPhoneNumber must hold ten digits,
    /// and a RECEIPTSMS message is queued for the middleware to send.
    /// </summary>
    public class ReceiptSMSViewModel : ViewModelBase
    {
        #region Private Variables
        private string _customerPhoneNumber;
        private string _enterPhoneNumberText;
        private string _sendText;
        private string _cancelText;
        /// <summary>
        /// Used only to pass on to ReceiptDisplayViewModel.QueueReceipt.
        /// </summary>
        private iConfigurationService configuration;
        private iLanguageService languageService;
        #endregion

        #region Public Properties
        public ICommand SendCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// The transaction to send the receipt of; set by the success screen before this dialog
        /// opens.
        /// </summary>
        public TransactionDto Transaction { get; set; }

        public string CustomerPhoneNumber
        {
            get { return _customerPhoneNumber; }
            set { _customerPhoneNumber = value; RaisePropertyChanged("CustomerPhoneNumber"); }
        }

        public string EnterPhoneNumberText
        {
            get { return _enterPhoneNumberText; }
            set { _enterPhoneNumberText = value; RaisePropertyChanged("EnterPhoneNumberText"); }
        }

        public string SendText
        {
            get { return _sendText; }
            set { _sendText = value; RaisePropertyChanged("SendText"); }
        }

        public string CancelText
        {
            get { return _cancelText; }
            set { _cancelText = value; RaisePropertyChanged("CancelText"); }
        }
        #endregion

        #region Constructor
        public ReceiptSMSViewModel(iConfigurationService configuration, iLanguageService lngSvc)
        {
            this.configuration = configuration;
            this.languageService = lngSvc;
            SendCommand = new RelayCommand(Send);
            CancelCommand = new RelayCommand(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }
        #endregion

        #region Private Methods
        private void ViewLoaded()
        {
            // Refilled on every load, so a language switched since the last showing takes effect.
            EnterPhoneNumberText = languageService.GetValueToUpper("ENTER_PHONE_NUMBER");
            SendText = languageService.GetValueToUpper("SUBMIT");
            CancelText = languageService.GetValueToUpper("CANCEL");
        }

        /// <summary>
        /// The number is kept while the validation failure is shown, so it can be corrected.
        /// </summary>
        private void ViewUnloaded()
        {
        }

        /// <summary>
        /// Spaces, dashes and brackets are ignored: "(555) 123-4567" is sent as "5551234567".
        /// </summary>
        private void Send()
        {
            // A null number counts as empty, which gives zero digits and so fails the check below.
            string digits = new string((CustomerPhoneNumber ?? string.Empty).Where(char.IsDigit).ToArray());
            // Only space, dash, brackets and period may sit between digits; an empty string passes
            // here but fails the digit count.
            bool onlyDigitsAndSeparators = (CustomerPhoneNumber ?? string.Empty).All(c => char.IsDigit(c) || " -().".Contains(c));

            // Both checks must hold: "+1 555 123 4567" fails on the plus sign and again on its
            // eleven digits.
            if (digits.Length == 10 && onlyDigitsAndSeparators)
            {
                // The bare digits are queued, not the typed text with its separators.
                ReceiptDisplayViewModel.QueueReceipt(MessageTypes.RECEIPTSMS, digits, Transaction, languageService, configuration);

                // Cleared only on success, so the next customer starts with an empty field; the
                // success dialog closes itself after 2000 ms.
                CustomerPhoneNumber = string.Empty;
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage
                    {
                        UserControlType = typeof(ReceiptSMSSentSuccessfullyControl),
                        DialogTimeout = new DialogTimeoutMessage { Name = "SMSSent", Timeout = 2000 }
                    }, "SMSSent"));
            }
            else
            {
                ReceiptSMSValidationFailedViewModel viewModel = SimpleIoc.Default.GetInstance<ReceiptSMSValidationFailedViewModel>();
                // Lets the failure screen return to this entry control.
                viewModel.ReturnType = typeof(ReceiptSMSControl);
                // The raw typed text is handed over, and CustomerPhoneNumber is not cleared, so
                // the same entry reappears for correction.
                viewModel.PhoneNumber = CustomerPhoneNumber;

                // The failure dialog closes itself after 3000 ms.
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage
                    {
                        UserControlType = typeof(ReceiptSMSValidationFailedControl),
                        DialogTimeout = new DialogTimeoutMessage { Name = "SMSValidationFail", Timeout = 3000 }
                    }, "SMSValidationFailed"));
            }
        }

        private void Cancel()
        {
            // Cleared so a cancelled number is not shown to the next customer; the empty dialog
            // message tagged "Cancel" carries no control type to show.
            CustomerPhoneNumber = string.Empty;
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "Cancel"));
        }
        #endregion
    }
}
