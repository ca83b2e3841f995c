/*
 * Shows a processing message while stored value account information is looked up, then opens the
 * next dialog based on how that lookup ends. On view load it takes the stored value activity from
 * the session, hooks the activity's success and failure events, and registers for dialog timeout
 * notifications; unload removes all three. Success opens the account control with a timeout,
 * failure opens the fail control, and a timeout sets the activity offline and then picks one of
 * those two dialogs depending on whether account info is present. Each handler sends its dialog
 * message through the application dispatcher, so the message goes out on the UI thread whichever
 * thread raised the event.
 */
using CreditHandler;
using ConfigurationService;
using DeviceService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Helpers;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using MiddlewareService;
using SessionService;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using WPFTabTipAutomation;
using System;

namespace Kiosk.Ui.ViewModel
{
    public class StoredValueManageProcessingViewModel : ViewModelBase
    {
        #region Fields
       
        private string processingMsg;

        // Interfaces
        private iCreditHandlerService creditHandlerService;
        private iSessionService sessionService;
        private iLanguageService languageService;
        /// <summary>
        /// Set on each load and kept until unload, so unload detaches from the same instance it
        /// hooked even if a service restart has replaced the session service in between.
        /// </summary>
        private iStoredValueActivity storedValueActivity;
        #endregion

        #region Commands

        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion

        #region Properties       
        public string ProcessingMsg
        {
            get { return processingMsg; }
            set
            {
                processingMsg = value;
                RaisePropertyChanged("ProcessingMsg");
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Besides the injected services, it subscribes to the application's ServicesRestarted
        /// event so that the session and credit handler fields can be replaced later; the language
        /// service is never swapped.
        /// </summary>
        public StoredValueManageProcessingViewModel(iSessionService sessionService,
            iCreditHandlerService creditHandlerService, iLanguageService lngSvc)
        {
            this.sessionService = sessionService;
            this.creditHandlerService = creditHandlerService;
            this.languageService = lngSvc;

            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += StoredValueManageProcessingViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void StoredValueManageProcessingViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
        }
        #endregion

        #region Methods
        private void ViewLoaded()
        {
            // The activity has to be fetched before hooking, because the events belong to this
            // instance and both the timeout handler and unload read this field.
            storedValueActivity = sessionService.GetActivity<iStoredValueActivity>(true);
            storedValueActivity.GetInfoSuccess += StoredValueActivity_GetInfoSuccess;
            storedValueActivity.GetInfoFailure += StoredValueActivity_GetInfoFailure;

            //register for the timeout event
            Messenger.Default.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);

            // The looked-up template's first placeholder receives the stored value name from the
            // credit handler.
            ProcessingMsg = string.Format(languageService.GetValueToUpper("STORED_VALUE_ACCOUNT_PROCESSING"), creditHandlerService.GetStoredValueName());            
        }

        private void ViewUnloaded()
        {
            // Removes exactly what ViewLoaded added, so handlers do not accumulate across repeated
            // loads of the view.
            Messenger.Default.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
            storedValueActivity.GetInfoSuccess -= StoredValueActivity_GetInfoSuccess;
            storedValueActivity.GetInfoFailure -= StoredValueActivity_GetInfoFailure;
        }

        /// <summary>
        /// Failure opens the fail control with no dialog timeout attached, unlike the success path.
        /// </summary>
        private void StoredValueActivity_GetInfoFailure(object sender, TransactionDto e)
        {            
            // Dispatch manually, due to race condition
            Application.Current.Dispatcher.Invoke(() =>
            {
                Messenger.Default.Send(
                    new NotificationMessage<DialogWindowMessage>(
                        new DialogWindowMessage()
                        {
                            UserControlType = typeof(StoredValueManageFailControl)
                        }, "StoredValueManageFailControl"));
            });
        }

        /// <summary>
        /// Success replaces this view with the account control and attaches a DialogTimeoutMessage
        /// with a Timeout of 10000.
        /// </summary>
        private void StoredValueActivity_GetInfoSuccess(object sender, TransactionDto e)
        {
            // Dispatch manually, due to race condition
            Application.Current.Dispatcher.Invoke(() =>
            {
                Messenger.Default.Send(
                    new NotificationMessage<DialogWindowMessage>(
                        new DialogWindowMessage()
                        {
                            UserControlType = typeof(StoredValueManageAccountControl),
                            DialogTimeout = new DialogTimeoutMessage()
                            {
                                Timeout = 10000
                            }
                        }, "StoredValueManageAccount"));
            });
        }

#endregion
        #region Dialog timeout
        /// <summary>
        /// Registered without a token, so it runs for every DialogTimeoutMessage notification sent
        /// while this view is loaded, not only the one attached on success. After setting the
        /// activity offline, it chooses the next dialog from the transaction: if StoredValueInfo is
        /// null it sends the fail control under GoBackToAccountManager; otherwise it sends the
        /// account control again with the same 10000 timeout.
        /// </summary>
        private void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg = null)
        {
            // Dispatch manually, due to race condition
            Application.Current.Dispatcher.Invoke(() =>
            {
                storedValueActivity.SetOffline(); // we've timeout out on this dialog, so set the activity to offline
                if (storedValueActivity.Transaction.StoredValueInfo == null)
                {
                    Messenger.Default.Send(new NotificationMessage<DialogWindowMessage>(
                        new DialogWindowMessage()
                        {
                            UserControlType = typeof(StoredValueManageFailControl)
                        }, "GoBackToAccountManager"));
                }
                else
                {
                    Messenger.Default.Send(
                        new NotificationMessage<DialogWindowMessage>(
                            new DialogWindowMessage()
                            {
                                UserControlType = typeof(StoredValueManageAccountControl),
                                DialogTimeout = new DialogTimeoutMessage()
                                {
                                    Timeout = 10000
                                }
                            }, "StoredValueManageAccount"));
                }                
            });
        }
        #endregion

    }
}
