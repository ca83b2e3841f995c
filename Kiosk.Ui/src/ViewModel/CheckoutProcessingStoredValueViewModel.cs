/*
 * Drives the kiosk screen shown while a stored-value checkout is processed, and turns the outcome
 * of that checkout into the next dialog. On view load it builds the localized processing message,
 * subscribes to the session's checkout activity and to dialog-timeout messages, and reads the
 * receipt settings. Unload detaches the same handlers, so each load must be paired with an unload.
 * Success, failure and timeout each run their UI work through the application dispatcher and then
 * send a DialogWindowMessage naming the control to show. A timeout may fall back to an offline
 * purchase through the credit handler before success or failure is chosen.
 */
namespace Kiosk.Ui.ViewModel
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using CreditHandler;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using Kiosk.Ui.Activities;
    using SessionService;
    using ConfigurationService;
    using Kiosk.Ui.Model;
    using Kiosk.Ui.View;
    using GalaSoft.MvvmLight.Messaging;
    using GalaSoft.MvvmLight.Ioc;
    using LanguageService;

    public class CheckoutProcessingStoredValueViewModel : ViewModelBase
    {
        private string _ProcessingMessage;
        private iCheckoutActivity checkoutActivity;
        private iSessionService sessionService;
        private iCreditHandlerService creditHandlerService;
        private iLanguageService languageService;
        private iConfigurationService configurationService;
        /// <summary>
        /// Success dialog type chosen in Loaded: CheckoutSuccessControl when the receipt is
        /// optional, otherwise CheckoutSuccessReceiptControl.
        /// </summary>
        private Type returnType;
        /// <summary>
        /// Seconds the success dialog stays up, never below 5 once Loaded has run; it is multiplied
        /// by 1000 when sent as a millisecond timeout.
        /// </summary>
        private int displayReceiptTimeout;

        public ICommand ViewLoadedCommand { get; private set; }

        public ICommand ViewUnloadedCommand { get; private set; }

        public string ProcessingMessage
        {
            get
            {
                return this._ProcessingMessage;
            }

            set
            {
                this._ProcessingMessage = value;
                this.RaisePropertyChanged("ProcessingMessage");
            }
        }

        public CheckoutProcessingStoredValueViewModel(iSessionService sessionService, iCreditHandlerService creditHandlerService, iLanguageService languageService,iConfigurationService configurationService)
        {
            this.sessionService = sessionService;
            this.creditHandlerService = creditHandlerService;
            this.languageService = languageService;
            this.configurationService = configurationService;

            this.ViewLoadedCommand = new RelayCommand(this.Loaded);

            this.ViewUnloadedCommand = new RelayCommand(this.Unloaded);

            ((App)Application.Current).ServicesRestarted += CheckoutProcessingStoredValueViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void CheckoutProcessingStoredValueViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
        }

        private void Loaded()
        {
            string storedValueName = creditHandlerService.GetStoredValueName();

            ProcessingMessage = string.Format(languageService.GetValueToUpper("PROCESSING_STORED_VALUE_TRANSACTION"), storedValueName);

            // Kept in a field so that Unloaded and DialogueTimedOut work on the same activity
            // instance that these handlers were attached to.
            checkoutActivity = sessionService.GetActivity<iCheckoutActivity>(true);
            checkoutActivity.CheckoutSuccess += this.CheckoutActivity_CheckoutSuccess;
            checkoutActivity.CheckoutFailed += this.CheckoutActivity_CheckoutFailed;

            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);

            // The optional-receipt setting defaults to true when it is absent.
            returnType = configurationService.GetValue(SettingNames.DISPLAYRECEIPTOPTIONAL, true) ? typeof(CheckoutSuccessControl) : typeof(CheckoutSuccessReceiptControl);

            displayReceiptTimeout = configurationService.GetValue(SettingNames.DISPLAYRECEIPTTIMEOUT, 5);
            // A configured value below 5 is raised to 5. For example, 3 becomes 5 and so a 5000 ms
            // timeout, while 8 stays 8 and gives 8000 ms.
            displayReceiptTimeout = displayReceiptTimeout >= 5 ? displayReceiptTimeout : 5;
        }

        private void Unloaded()
        {
            // Relies on Loaded having already set checkoutActivity.
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
            checkoutActivity.CheckoutSuccess -= this.CheckoutActivity_CheckoutSuccess;
            checkoutActivity.CheckoutFailed -= this.CheckoutActivity_CheckoutFailed;
        }

        private void CheckoutActivity_CheckoutFailed(object sender, TransactionDto transaction)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The insufficient-funds dialog appears only for online transactions; an offline
                // one with insufficient funds gets the generic failure dialog.
                if (!transaction.Offline && transaction.InsufficientFunds)
                {
                    // The transaction is placed on the shared view model before the message is
                    // sent, so the dialog can read it when it opens.
                    SimpleIoc.Default.GetInstance<CheckoutFailureInsufficientFundsViewModel>().Transaction = transaction;
                    var sessionMsg = new DialogWindowMessage { UserControlType = typeof(CheckoutFailureInsufficientFundsControl) };
                    this.MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(sessionMsg, "CheckoutFailureInsufficientFunds"));
                }
                else
                {
                    var sessionMsg = new DialogWindowMessage { UserControlType = typeof(CheckoutFailureControl) };
                    this.MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(sessionMsg, "CheckoutFailure"));
                }
            });
        }

        private void CheckoutActivity_CheckoutSuccess(object sender, TransactionDto e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Set before sending, so the success control can bind to this transaction.
                SimpleIoc.Default.GetInstance<CheckoutSuccessViewModel>().Transaction = e;
            
                this.MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage{ UserControlType = returnType, DialogTimeout = new DialogTimeoutMessage { Timeout = displayReceiptTimeout * 1000 }}, "CheckoutSuccess"));
            });
        }

        /// <summary>
        /// The message contents are not inspected. Every dialog-timeout notification received
        /// between Loaded and Unloaded starts this offline-or-fail decision.
        /// </summary>
        private void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (creditHandlerService.CanRunOffline(checkoutActivity.Transaction))
                {
                    checkoutActivity.SetOffline();

                    if (checkoutActivity.Transaction.InsufficientFunds)
                    {
                        SimpleIoc.Default.GetInstance<CheckoutFailureInsufficientFundsViewModel>().Transaction = checkoutActivity.Transaction;
                        var sessionMsg = new DialogWindowMessage { UserControlType = typeof(CheckoutFailureInsufficientFundsControl) };
                        this.MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(sessionMsg, "CheckoutFailureInsufficientFunds"));

                        // On the offline insufficient-funds path the transaction is also marked
                        // FAILURE and persisted after the dialog is requested.
                        checkoutActivity.Transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        checkoutActivity.Transaction.SaveToDb();
                    }
                    else if (creditHandlerService.PurchaseOffline(checkoutActivity.Transaction))
                    {
                        checkoutActivity.SetOffline();

                        SimpleIoc.Default.GetInstance<CheckoutSuccessViewModel>().Transaction = checkoutActivity.Transaction;
                    
                        // The shopping activity is completed before the checkout activity, and
                        // both are completed before the success dialog is sent.
                        this.sessionService.Complete(this.sessionService.GetActivity<iShoppingActivity>());
                        this.sessionService.Complete(checkoutActivity);

                        this.MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage { UserControlType = returnType, DialogTimeout = new DialogTimeoutMessage { Timeout = displayReceiptTimeout * 1000 } }, "CheckoutSuccess"));
                    }
                    else
                    {
                        var sessionMsg = new DialogWindowMessage { UserControlType = typeof(CheckoutFailureControl) };
                        this.MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(sessionMsg, "CheckoutFailure"));
                    }
                }
                else
                {
                    // When offline processing is not possible, the transaction is flagged as timed
                    // out and the generic failure dialog follows.
                    checkoutActivity.SetTransactionTimedOut();

                    var sessionMsg = new DialogWindowMessage { UserControlType = typeof(CheckoutFailureControl) };
                    this.MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(sessionMsg, "CheckoutFailure"));
                }
            });
        }
    }
}
