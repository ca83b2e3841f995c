/*
 * Asks for an e-mail address and sends the receipt of Transaction to it, so Transaction has to be
 * set before Send runs. Send checks the trimmed address with EmailAddressAttribute. A valid
 * address is passed, together with the RECEIPTEMAIL type, to ReceiptDisplayViewModel.QueueReceipt;
 * the field is then cleared and the success control is requested with its own timeout. An invalid
 * or empty address is handed, as typed, to the validation-failed view model from the container,
 * and the failure control is shown. Cancel clears the field and sends "Cancel".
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
using MiddlewareService;
using SessionService;
using System.ComponentModel.DataAnnotations;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Receipt by e-mail: the address typed into TbCustomerEmail is checked and a RECEIPTEMAIL
    /// message is queued for the middleware to send.
    /// </summary>
    public class ReceiptEmailViewModel : ViewModelBase
    {
        #region Private Variables
        private string _customerEmail;
        private string _enterEmailText;
        private string _sendText;
        private string _cancelText;
        /// <summary>
        /// One attribute instance is reused for every Send.
        /// </summary>
        private EmailAddressAttribute emailValidator;
        private iMiddlewareService middlewareService;
        private iSessionService sessionService;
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

        public string CustomerEmail
        {
            get { return _customerEmail; }
            set { _customerEmail = value; RaisePropertyChanged("CustomerEmail"); }
        }

        public string EnterEmailText
        {
            get { return _enterEmailText; }
            set { _enterEmailText = value; RaisePropertyChanged("EnterEmailText"); }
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
        public ReceiptEmailViewModel(iMiddlewareService middlewareService, iSessionService sessionService,
                                     iConfigurationService configuration, iLanguageService lngSvc)
        {
            this.middlewareService = middlewareService;
            this.sessionService = sessionService;
            this.configuration = configuration;
            this.languageService = lngSvc;
            emailValidator = new EmailAddressAttribute();
            SendCommand = new RelayCommand(Send);
            CancelCommand = new RelayCommand(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }
        #endregion

        #region Private Methods
        private void ViewLoaded()
        {
            EnterEmailText = languageService.GetValueToUpper("ENTER_EMAIL");
            SendText = languageService.GetValueToUpper("SUBMIT");
            CancelText = languageService.GetValueToUpper("CANCEL");
        }

        /// <summary>
        /// The address is kept while the validation failure is shown, so it can be corrected.
        /// </summary>
        private void ViewUnloaded()
        {
        }

        private void Send()
        {
            // The attribute takes null as valid, so an empty address is rejected separately.
            if (!string.IsNullOrWhiteSpace(CustomerEmail) && emailValidator.IsValid(CustomerEmail.Trim()))
            {
                ReceiptDisplayViewModel.QueueReceipt(MessageTypes.RECEIPTEMAIL, CustomerEmail.Trim(), Transaction, languageService, configuration);

                // Cleared only after a successful queue, so the next receipt starts with an empty
                // field.
                CustomerEmail = string.Empty;
                // This dialog is replaced by the success control, which gets its own named timeout
                // entry.
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage
                    {
                        UserControlType = typeof(ReceiptEmailSentSuccessfullyControl),
                        DialogTimeout = new DialogTimeoutMessage { Name = "EmailSent", Timeout = 2000 }
                    }, "EmailSent"));
            }
            else
            {
                // The values are set on the container's instance before the message goes out, so
                // they are in place when the failure control opens; ReturnType names this control
                // as the one to go back to.
                ReceiptEmailValidationFailedViewModel viewModel = SimpleIoc.Default.GetInstance<ReceiptEmailValidationFailedViewModel>();
                viewModel.ReturnType = typeof(ReceiptEmailControl);
                // The address is handed on untrimmed, exactly as typed.
                viewModel.Email = CustomerEmail;

                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage
                    {
                        UserControlType = typeof(ReceiptEmailValidationFailedControl),
                        DialogTimeout = new DialogTimeoutMessage { Name = "EmailValidationFail", Timeout = 3000 }
                    }, "EmailValidationFailed"));
            }
        }

        private void Cancel()
        {
            // Unlike the failure path, cancelling throws the typed address away.
            CustomerEmail = string.Empty;
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "Cancel"));
        }
        #endregion
    }
}
