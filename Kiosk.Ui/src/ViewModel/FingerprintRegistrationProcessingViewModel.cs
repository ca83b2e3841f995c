/*
 * Drives the screen shown while a fingerprint is registered or removed for a stored-value account.
 * When the view loads, it fetches the fingerprint registration activity from the session and hooks
 * its success and failure events and the messenger's dialog-timeout notification. It then starts
 * either a registration with Enrollment and ZipCode or an unregistration, depending on Register,
 * and unloading detaches the same handlers. Each outcome is turned, on the UI thread, into a
 * messenger request naming the next control to show, and a timeout notification sends the user
 * back to account management. The caller must set Register, Enrollment and ZipCode before the view
 * loads, since they are read only then.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using DeviceService.Devices;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using SessionService;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    public class FingerprintRegistrationProcessingViewModel : ViewModelBase
    {
        #region Public Commands
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion

        #region Properties
        /// <summary>
        /// Starts as an empty list from the constructor and is passed unchanged to
        /// RegisterFingerprint; it is not read when Register is false.
        /// </summary>
        public List<FingerprintData> Enrollment { get; set; }
        public string ZipCode { get; set; }
        /// <summary>
        /// Chooses the path at load: true registers Enrollment with ZipCode and false removes the
        /// fingerprint. The success handler checks it again to pick which dialog follows.
        /// </summary>
        public bool Register { get; set; }
        #endregion

        #region Private Members
        private string _processingFPText;
        private iSessionService sessionService;
        /// <summary>
        /// Set only in ViewLoaded, so ViewUnloaded depends on a prior load to have an activity to
        /// detach from.
        /// </summary>
        private iStoredValueFingerprintRegistrationActivity svfr;
        private iLanguageService languageService;
        #endregion

        #region Public Properties
        public string ProcessingFPText
        {
            get
            {
                return _processingFPText;
            }
            set
            {
                _processingFPText = value;
                RaisePropertyChanged("ProcessingFPText");
            }
        }
        #endregion

        public FingerprintRegistrationProcessingViewModel(iSessionService sessionService, iLanguageService lngSvc)
        {
            this.sessionService = sessionService;
            languageService = lngSvc;
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

           Enrollment = new List<FingerprintData>();

            ((App)Application.Current).ServicesRestarted += FingerprintRegistrationProcessingViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void FingerprintRegistrationProcessingViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
        }

        private void ViewUnloaded()
        {
            // Removes exactly the handlers ViewLoaded added, so repeated load and unload cycles do
            // not stack handlers and deliver each outcome or timeout more than once.
            svfr.FingerprintRegistrationSuccess -= Svfr_FingerprintRegistrationSuccess;
            svfr.FingerprintRegistrationFailure -= Svfr_FingerprintRegistrationFailure;
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this,
                DialogueTimedOut);
        }

        private void ViewLoaded()
        {
            svfr = sessionService.GetActivity<iStoredValueFingerprintRegistrationActivity>(true);
            // Events are hooked before the register or unregister call below, so an outcome raised
            // during that call still reaches a handler.
            svfr.FingerprintRegistrationSuccess += Svfr_FingerprintRegistrationSuccess;
            svfr.FingerprintRegistrationFailure += Svfr_FingerprintRegistrationFailure;
           
            // While the view is loaded, any DialogTimeoutMessage notification sent through this
            // messenger reaches DialogueTimedOut.
            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this,
                DialogueTimedOut);

            if (Register)
                svfr.RegisterFingerprint(Enrollment, ZipCode);
            else
                svfr.UnregisterFingerprint();

            ProcessingFPText = languageService.GetValueToUpper("PROCESSING_REGISTER_FINGERPRINT");
        }

        private void Svfr_FingerprintRegistrationFailure(object sender, string e)
        {
            // Invoke runs the block synchronously on the UI thread, whichever thread the activity
            // raises the event on, because the block works with the shared dialog view model and
            // the messenger.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Configures the container's shared DialogMessageViewModel to return to
                // StoredValueManageAccountControl with a 10000 timeout. Its message is the
                // activity's text, or the localized default when e is null or empty.
                var dialogViewModel = SimpleIoc.Default.GetInstance<DialogMessageViewModel>();

                dialogViewModel.ReturnType = typeof(StoredValueManageAccountControl);
                dialogViewModel.DialogTimeout = new DialogTimeoutMessage { Timeout = 10000 };
                dialogViewModel.DialogMessage = string.IsNullOrEmpty(e) ? languageService.GetValueToUpper("FINGERPRINT_REGISTER_FAILURE") : e;

                // The failure control itself is requested under the FingerprintRegFailure token
                // with a shorter 5000 timeout.
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
                    (new DialogWindowMessage()
                    {
                        UserControlType = typeof(FingerprintRegistrationFailureControl),
                        DialogTimeout = new DialogTimeoutMessage() { Timeout = 5000 }
                    },

                    "FingerprintRegFailure"

                    ));
            }));
        }

        private void Svfr_FingerprintRegistrationSuccess(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {                
                if (Register)
                {
                    // Same return setup as the failure path, followed by a request for the success
                    // control under the FingerprintRegSuccess token with a 3000 timeout.
                    var dialogViewModel = SimpleIoc.Default.GetInstance<DialogMessageViewModel>();

                    dialogViewModel.ReturnType = typeof(StoredValueManageAccountControl);
                    dialogViewModel.DialogTimeout = new DialogTimeoutMessage { Timeout = 10000 };

                    MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
                    (new DialogWindowMessage()
                    {
                        UserControlType = typeof(FingerprintRegistrationSuccessControl),
                        DialogTimeout = new DialogTimeoutMessage() { Timeout = 3000 }
                    },

                    "FingerprintRegSuccess"

                    ));
                }
                else
                {                 
                    // Unregistration ends the stored-value activity by completing it, passing null
                    // as the second argument, before the exit message is sent.
                    var storedVal = sessionService.GetActivity<iStoredValueActivity>(true);
 
                    sessionService.Complete(storedVal, null);

                    MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
                    (new DialogWindowMessage()
                    {
                        UserControlType = typeof(FingerprintUnregisterSuccessControl),
                        DialogTimeout = new DialogTimeoutMessage() { Timeout = 3000 }
                    },

                    "ExitSVManageAccount"

                    ));
                }
            }));
        }

        private void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            // Whatever dialog timed out, the response is the same: a request for
            // StoredValueManageAccountControl under the ManageAccount token with a 10000 timeout.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
                           (new DialogWindowMessage()
                           {
                               UserControlType = typeof(StoredValueManageAccountControl),
                               DialogTimeout = new DialogTimeoutMessage { Timeout = 10000 }
                           },

                   "ManageAccount"

                   ));
            }));
        }
    }
}
