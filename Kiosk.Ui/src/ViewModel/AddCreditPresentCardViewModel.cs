using ConfigurationService;
using CreditHandler;
using DeviceService.Devices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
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
    /// View model for the Add Credit Present Card view.
    /// </summary>
    public class AddCreditPresentCardViewModel : ViewModelBase
    {
        private string addCreditSwipeCardText;
        private string _cancelText;
        /// <summary>
        /// Must be set through SetAmount before the view loads; it is formatted into the prompt and
        /// passed to the activity in ViewLoaded.
        /// </summary>
        private decimal amount;
        private string storedValueName;
        iSessionService sessionService;
        iCreditHandlerService creditHandlerService;
        iStoredValueCreditReloadActivity storedValueCreditReloadActivity;
        iLanguageService languageService;
        iConfigurationService kioskConfiguration;

        /// <summary>
        /// Command to run when view loads.  Subscribes to stored value reload events.
        /// </summary>
        public ICommand ViewLoadedCommand { get; private set; }

        /// <summary>
        /// Command to run when view unloads.  Unsubscribes to stored value reload events.
        /// </summary>
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// Command to cancel the reload
        /// </summary>
        public ICommand CancelCommand { get; set; }

        /// <summary>
        /// The message deisplayed to the user to swipe thier card
        /// </summary>
        public string AddCreditSwipeCardText
        {
            get
            {
                return addCreditSwipeCardText;
            }
            set
            {
                addCreditSwipeCardText = value;
                RaisePropertyChanged("AddCreditSwipeCardText");
            }
        }

        /// <summary>
        /// Text to display for the cancel button
        /// </summary>
        public string CancelText
        {
            get { return _cancelText; }
            set { _cancelText = value; RaisePropertyChanged("CancelText"); }
        }

        /// <summary>
        /// Set the amount that is being written to the card
        /// </summary>
        /// <param name="amount"></param>
        public void SetAmount(decimal amount)
        {
            this.amount = amount;
        }

        /// <summary>
        /// Reload information retrieved from the service
        /// </summary>
        public CreditHandler.TransactionDto InfoTransaction { get; set; }


        public AddCreditPresentCardViewModel(iSessionService sessionService, iCreditHandlerService creditHandlerService, iConfigurationService kioskConfiguration, iLanguageService lngSvc)
        {
            this.creditHandlerService = creditHandlerService;
            this.sessionService = sessionService;
            this.kioskConfiguration = kioskConfiguration;
            languageService = lngSvc;

            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
            CancelCommand = new RelayCommand<object>(Cancel);

            ((App)Application.Current).ServicesRestarted += AddCreditPresentCardViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void AddCreditPresentCardViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
        }

        /// <summary>
        /// Excutes on View Unload.  Unsubscribes from <see cref="iStoredValueCreditReloadActivity"/> events.
        /// </summary>
        private void ViewUnloaded()
        {
            storedValueCreditReloadActivity.ValidMsrSwipe -= StoredValueCreditReloadActivity_ValidMsrSwipe;
            storedValueCreditReloadActivity.CardReadError -= StoredValueCreditReloadActivity_CardReadError;                      
        }

        /// <summary>
        /// Executes on View Load.  Sets up the <see cref="AddCreditSwipeCardText"/> variable.  Subscribes to <see cref="iStoredValueCreditReloadActivity"/> events.
        /// </summary>
        private void ViewLoaded()
        {
            storedValueName = creditHandlerService.GetStoredValueName();
            // The localized format takes the amount as local currency as {0} and the stored-value
            // name as {1}.
            AddCreditSwipeCardText = string.Format(languageService.GetValueToUpper("ADD_CREDIT_SWIPE_CARD"), amount.ToString("c"), storedValueName);
            storedValueCreditReloadActivity = sessionService.GetActivity<iStoredValueCreditReloadActivity>(true);
            // The info transaction and the amount are handed over before the swipe events are
            // attached, so a swipe is handled with both set.
            storedValueCreditReloadActivity.SetInfoTransaction(InfoTransaction);
            storedValueCreditReloadActivity.SetReloadAmount(amount);
            storedValueCreditReloadActivity.ValidMsrSwipe += StoredValueCreditReloadActivity_ValidMsrSwipe;
            storedValueCreditReloadActivity.CardReadError += StoredValueCreditReloadActivity_CardReadError;
            CancelText = languageService.GetValueToUpper("CANCEL");
        }

        /// <summary>
        /// Handler method for Card Read Error.  Sends a message to the <see cref="DialogMessageViewModel"/> that updates the view.  Invokes the show of <see cref="DialogMessageControl"/>.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StoredValueCreditReloadActivity_CardReadError(object sender, CardReadErrorTypes e)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                DialogMessageViewModel dialogvm = SimpleIoc.Default.GetInstance<DialogMessageViewModel>();
                // The error enum name is used as the language key; the fallback applies only when
                // the lookup returns null.
                dialogvm.DialogMessage = this.languageService.GetValueToUpper(e.ToString()) ?? "Unknown Card Read Error";
                // Tells the message dialog to come back to this screen after its 3000 ms timeout,
                // so the user can swipe again.
                dialogvm.ReturnType = typeof(AddCreditPresentCardControl);
                MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = typeof(DialogMessageControl), DialogTimeout = new DialogTimeoutMessage() { Timeout = 3000 } }, "Processing"));
            }));

        }

        /// <summary>
        /// Handler function for Valid MSR swipe event.  Sends a message to <see cref="MessengerInstance"/> to show the <see cref="AddCreditProcessingControl"/>.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StoredValueCreditReloadActivity_ValidMsrSwipe(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                // Device-driven clients get no UI timeout, so the processing screen waits for the
                // device's result. Otherwise the configured timeout in seconds, 5 by default,
                // becomes milliseconds: 5 gives 5000.
                if(creditHandlerService.Client.DeviceDriven())
                {
                    MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = typeof(AddCreditProcessingControl) }, "AddCreditProcessingDevice"));
                }
                else
                {
                    MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = typeof(AddCreditProcessingControl), DialogTimeout = new DialogTimeoutMessage() { Name = "AddCreditProcessing", Timeout = kioskConfiguration.GetValue(ConfigurationService.SettingNames.CREDITHANDLER_TRANSACTIONTIMEOUTSECONDS, 5)*1000 } }, "AddCreditProcessing"));
                }
            }));
        }

        /// <summary>
        /// Command to run any cleanup such as cancelling an activity.  Sends a message to <see cref="MessengerInstance"/> to hide the dialog window.
        /// </summary>
        /// <param name="obj"></param>
        private void Cancel(object obj)
        {
            // The activity is completed before the dialog closes; Cancel before ViewLoaded would
            // pass a null activity.
            sessionService.Complete(storedValueCreditReloadActivity);
            // An empty DialogWindowMessage with "Cancel" closes the dialog without showing another
            // control.
            MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "Cancel"));
        }

    }
}
