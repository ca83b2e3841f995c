using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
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
    /// View model for the Processing Add Cash transaction
    /// </summary>
    public class AddCashProcessingViewModel : ViewModelBase
    {
        private string _processingText;
        /// <summary>
        /// Set on load and used by unload and timeout, so ViewUnloaded before ViewLoaded would
        /// throw.
        /// </summary>
        iStoredValueCashReloadActivity storedValueCashReloadActivity;
        private iSessionService sessionService;
        private iLanguageService languageService;

        /// <summary>
        /// Command to run when view loaded.  Subscribes to the cash reload events.
        /// </summary>
        public ICommand ViewLoadedCommand { get; private set; }

        /// <summary>
        /// Command to run when the view unloads.  Unsubscribes to the cash reload events.
        /// </summary>
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// The text to show on the view whules processing the cash reload transaction
        /// </summary>
        public string ProcessingText
        {
            get { return _processingText; }
            set
            {
                _processingText = value;
                RaisePropertyChanged("ProcessingText");
            }
        }


        public AddCashProcessingViewModel(iSessionService sessionService, iLanguageService lngSvc)
        {
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
            this.sessionService = sessionService;
            this.languageService = lngSvc;


            ((App)Application.Current).ServicesRestarted += AddCashProcessingViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void AddCashProcessingViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
        }

        /// <summary>
        /// Runs on view unload.  Removes Messenger registrations and event subscriptions.
        /// </summary>
        private void ViewUnloaded()
        {
             // The timeout registration is removed so a later dialog's timeout doesn't also run
             // DialogueTimedOut on this view model.
             MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
            storedValueCashReloadActivity.CashReloadSuccess -= StoredValueCashReloadActivity_CashReloadSuccess;
            storedValueCashReloadActivity.CashReloadFailure -= StoredValueCashReloadActivity_CashReloadFailure;
        }

        /// <summary>
        /// Runs on view load.  Subscribes to events for cash reload success and failure events.
        /// </summary>
        private void ViewLoaded()
        {
            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
            // The activity is fetched on every load, so a new one from the session gets its
            // handlers here and the old one loses them in ViewUnloaded.
            storedValueCashReloadActivity = sessionService.GetActivity<iStoredValueCashReloadActivity>(true);
            storedValueCashReloadActivity.CashReloadSuccess += StoredValueCashReloadActivity_CashReloadSuccess;
            storedValueCashReloadActivity.CashReloadFailure += StoredValueCashReloadActivity_CashReloadFailure;
            ProcessingText = languageService.GetValueToUpper("PROCESSING_CASH_RELOAD_TRANSACTION");
        }

        /// <summary>
        /// Handler method for Cash Reload Failures.  Sends a <see cref="NotificationMessage"/> with <see cref="DialogWindowMessage"/> to update the display to <see cref="AddCashFailureControl"/>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StoredValueCashReloadActivity_CashReloadFailure(object sender, CreditHandler.TransactionDto e)
        {
            // Reload events may arrive off the UI thread; the dialog switch must run on the
            // dispatcher.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = typeof(AddCashFailureControl) }, "AddCashFailure"));
            }));

        }

        /// <summary>
        /// Handler method for Cash Reload Successes.  Invokes a change to <see cref="iStoredValueActivity.GetInfo(bool)"/>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StoredValueCashReloadActivity_CashReloadSuccess(object sender, CreditHandler.TransactionDto e)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            { 
                // Refreshing the stored-value info is what moves the display on after success, so
                // no dialog message is sent here.
                iStoredValueActivity storedValueActivity = sessionService.GetActivity<iStoredValueActivity>(true);
                storedValueActivity.GetInfo(true);
            }));
        }

        /// <summary>
        /// Handler for Dialog timed out.  Invokes retrieval of <see cref="iStoredValueActivity"/> through <see cref="iSessionService"/> which sends the view back to manage account.
        /// </summary>
        /// <param name="msg"></param>
        private void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {            
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                // On timeout the cash activity is marked offline before the account info is
                // refreshed, so the refresh follows the offline state.
                storedValueCashReloadActivity.SetOffline();
                iStoredValueActivity storedValueActivity = sessionService.GetActivity<iStoredValueActivity>(true);
                storedValueActivity.GetInfo(true);
            }));
        }

       

        
    }
}
