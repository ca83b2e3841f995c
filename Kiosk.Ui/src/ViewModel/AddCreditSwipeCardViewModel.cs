/*
 * Runs the screen that asks the customer to swipe a card to add a set amount of credit. When the
 * view loads, it builds the localized prompt and gets the reload activity from the session. It
 * hands that activity the transaction and amount, then listens for a valid swipe. Unloading clears
 * the transaction and stops listening. A valid swipe opens the processing dialog through the
 * messenger, and cancel completes the activity and sends a cancel message. SetAmount and
 * InfoTransaction must be set before the view loads, because ViewLoaded reads them only at that
 * moment.
 */
using CreditHandler;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using ConfigurationService;
using SessionService;
using System;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    public class AddCreditSwipeCardViewModel : ViewModelBase
    {
       public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        public ICommand CancelCommand { get; set; }

        private string addCreditSwipeCardText;

        public string AddCreditSwipeCardText
        {
            get { return addCreditSwipeCardText; }
            set { addCreditSwipeCardText = value; RaisePropertyChanged(nameof(AddCreditSwipeCardText)); }
        }

        private string _cancelText;
        public string CancelText
        {
            get { return _cancelText; }
            set { _cancelText = value; RaisePropertyChanged(nameof(CancelText)); }
        }


        /// <summary>
        /// The amount is read only in ViewLoaded, so a call after the view has loaded changes
        /// neither the prompt nor the activity's reload amount.
        /// </summary>
        public void SetAmount(decimal amount)
        {
            this.amount = amount;
        }

        public TransactionDto InfoTransaction { get; set; }

        decimal amount;
        private string storedValueName;
        private iSessionService sessionService;
        private iCreditHandlerService creditHandlerService;
        private iStoredValueCreditReloadActivity storedValueCreditReloadActivity;
        private iLanguageService languageService;
        private iConfigurationService kioskConfiguration;

        public AddCreditSwipeCardViewModel(iSessionService sessionService, iCreditHandlerService creditHandlerService, iConfigurationService kioskConfiguration, iLanguageService lngSvc)
        {
            this.creditHandlerService = creditHandlerService;
            this.sessionService = sessionService;
            this.kioskConfiguration = kioskConfiguration;
            this.languageService = lngSvc;

            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);           
            CancelCommand = new RelayCommand<object>(Cancel);
        }

        /// <summary>
        /// Relies on ViewLoaded having run first, because the activity field is only assigned
        /// there.
        /// </summary>
        private void ViewUnloaded()
        {
           this.InfoTransaction = null;
           // Unsubscribing keeps a swipe that arrives after the screen closes from opening a
           // processing dialog.
           storedValueCreditReloadActivity.ValidMsrSwipe -= StoredValueCreditReloadActivity_ValidMsrSwipe;                     
        }

        private void ViewLoaded()
        {
            storedValueName = creditHandlerService.GetStoredValueName();
            // Placeholder 0 receives the amount formatted as currency in the current culture, for
            // example 20 becomes "$20.00" under a US culture, and placeholder 1 receives the
            // stored value name.
            AddCreditSwipeCardText = string.Format(this.languageService.GetValue("ADD_CREDIT_SWIPE_CARD"), amount.ToString("c"), this.storedValueName);
            storedValueCreditReloadActivity = sessionService.GetActivity<iStoredValueCreditReloadActivity>(true);
            storedValueCreditReloadActivity.SetInfoTransaction(this.InfoTransaction);
            storedValueCreditReloadActivity.SetReloadAmount(amount);
            // Subscribing after the transaction and amount are set means a swipe is only handled
            // once the activity has both.
            storedValueCreditReloadActivity.ValidMsrSwipe += StoredValueCreditReloadActivity_ValidMsrSwipe;
            CancelText = this.languageService.GetValue("CANCEL");
        }



        private void StoredValueCreditReloadActivity_ValidMsrSwipe(object sender, EventArgs e)
        {
            // The swipe event is marshalled onto the UI thread, so messenger recipients can create
            // and show controls.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Device-driven clients get the processing dialog with no timeout, and the handler
                // returns before the timed version is sent.
                if (this.creditHandlerService.Client.DeviceDriven())
                {
                    MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage { UserControlType = typeof(AddCreditProcessingControl) }, "AddCreditProcessingDevice"));
                    return;
                }
                // The setting is in seconds and the dialog timeout is in milliseconds, so the
                // default of 5 gives 5000.
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage
                    {
                        UserControlType = typeof(AddCreditProcessingControl),
                        DialogTimeout =
                            new DialogTimeoutMessage
                            {
                                Name = "AddCreditProcessing",
                                Timeout = this.kioskConfiguration.GetValue(SettingNames.CREDITHANDLER_TRANSACTIONTIMEOUTSECONDS, 5) * 1000
                            }
                    }, "AddCreditProcessing"));
            });
        }

        private void Cancel(object obj)
        {
            // The activity is completed with a null result before the dialog is told to cancel.
            sessionService.Complete(storedValueCreditReloadActivity, null);    
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "Cancel"));
        }
    }
}
