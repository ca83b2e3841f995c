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
using System;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// View model for the Processing Credit card transaction
    /// </summary>
    public class AddCreditProcessingViewModel : ViewModelBase
    {
       
        iSessionService sessionService;
        iCreditHandlerService creditHandlerService;
        iStoredValueCreditReloadActivity storedValueCreditReloadActivity;
        iLanguageService languageService;
        iConfigurationService config;
        /// <summary>
        /// Seconds the success receipt stays up; at least 5.
        /// </summary>
        private int displayReceiptTimeout;
        private string _processingCreditText;

        /// <summary>
        /// Command to run when view loaded.  Subscribes to the reload events.
        /// </summary>
        public ICommand ViewLoadedCommand { get; private set; }

        /// <summary>
        /// Command to run when the view unloads.  Unsubscribes to the reload events.
        /// </summary>
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// The text to show on the view whules processing the reload transaction
        /// </summary>
        public string ProcessingCreditText
        {
            get { return _processingCreditText; }
            set
            {
                _processingCreditText = value;
                RaisePropertyChanged("ProcessingCreditText");
            }
        }



        public AddCreditProcessingViewModel(iSessionService sessionService, iCreditHandlerService creditHandlerService, iLanguageService languageService, iConfigurationService configurationService)
        {
            this.sessionService = sessionService;
            this.creditHandlerService = creditHandlerService;
            this.languageService = languageService;
            config = configurationService;

            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += AddCreditProcessingViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void AddCreditProcessingViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
        }

        /// <summary>
        /// Runs on view unload.  Unregisters messenger events and unsubscribes to reload activity events.
        /// </summary>
        private void ViewUnloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
            storedValueCreditReloadActivity.CreditReloadSuccess -= StoredValueCreditReloadActivity_CreditReloadSuccess;
            storedValueCreditReloadActivity.CreditReloadFailure -= StoredValueCreditReloadActivity_CreditReloadFailure;
        }

        /// <summary>
        /// Runs on view loaded.  Registers a messager event for dialog timeouts, and subscribes to the reload activity events.
        /// </summary>
        private void ViewLoaded()
        {
            
            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
            displayReceiptTimeout = config.GetValue(ConfigurationService.SettingNames.DISPLAYRECEIPTTIMEOUT, 5);
            // Values below 5, including 0 or negative settings, become 5, so the receipt shows for
            // at least 5000 ms.
            displayReceiptTimeout = displayReceiptTimeout >= 5 ? displayReceiptTimeout : 5;
            storedValueCreditReloadActivity = sessionService.GetActivity<iStoredValueCreditReloadActivity>(true);
            storedValueCreditReloadActivity.CreditReloadSuccess += StoredValueCreditReloadActivity_CreditReloadSuccess;
            storedValueCreditReloadActivity.CreditReloadFailure += StoredValueCreditReloadActivity_CreditReloadFailure;
            // Handlers are attached before Reload so that a result raised during the call is not
            // missed.
            storedValueCreditReloadActivity.Reload();
            ProcessingCreditText = languageService.GetValueToUpper("PROCESSING_CREDIT_TRANSACTION");
        }

        /// <summary>
        /// Handler method for Reload Failures.  Sends a <see cref="NotificationMessage"/> with <see cref="DialogWindowMessage"/> to update the display to <see cref="AddCreditFailureControl"/>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StoredValueCreditReloadActivity_CreditReloadFailure(object sender, CreditHandler.TransactionDto e)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = typeof(AddCreditFailureControl) }, nameof(AddCreditFailureControl)));
            }));
        }

        /// <summary>
        /// Handler method for Reload Successes.  Sends a <see cref="NotificationMessage"/> with <see cref="DialogWindowMessage"/> to update the display to <see cref="AddCreditSuccessControl"/>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StoredValueCreditReloadActivity_CreditReloadSuccess(object sender, CreditHandler.TransactionDto e)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                // The success view model is a shared container instance, so the transaction has to
                // be set before the message shows its view.
                SimpleIoc.Default.GetInstance<AddCreditSuccessViewModel>().Transaction = e;
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = typeof(AddCreditSuccessControl), DialogTimeout = new DialogTimeoutMessage { Timeout = displayReceiptTimeout * 1000 } }, "AddCreditSuccess"));
            }));
        }

        /// <summary>
        /// Handler for Dialog timed out.  If the current transactions are are allowed to run offline then an <see cref="NotificationMessage"/> with <see cref="DialogWindowMessage"/> to update the display to <see cref="AddCreditSuccessControl"/>.
        /// Otherwise, it will show the failure control via <see cref="MessengerInstance"/>
        /// </summary>
        /// <param name="msg"></param>
        private void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {            
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                // On timeout, transactions the credit handler allows offline are marked offline
                // and shown as a success; all others are marked timed out and shown as a failure.
                if(creditHandlerService.CanRunOffline(storedValueCreditReloadActivity.Transaction))
                {
                    // The transaction is set on the success view model before the activity is
                    // marked offline and before the message is sent, so the receipt has it when it
                    // loads.
                    SimpleIoc.Default.GetInstance<AddCreditSuccessViewModel>().Transaction = storedValueCreditReloadActivity.Transaction;
                    storedValueCreditReloadActivity.SetOffline();
                    MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = typeof(AddCreditSuccessControl), DialogTimeout = new DialogTimeoutMessage { Timeout = displayReceiptTimeout * 1000 } }, "AddCreditSuccess"));
                }
                else
                {
                    storedValueCreditReloadActivity.SetTransactionTimedOut();
                    MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = typeof(AddCreditFailureControl) }, "AddCreditFailure"));
                }
            }));
        }
    }
}
