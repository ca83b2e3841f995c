using DeviceService.Devices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using NLog;
using SessionService;
using System;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Viewmodel for a failed add credit transaction
    /// </summary>
    public class AddCreditFailureViewModel : ViewModelBase
    {
        /// <summary>
        /// The three texts are filled in on load in the current language, so a change of language
        /// is picked up the next time the dialog opens.
        /// </summary>
        private string _addCreditFailureText;
        private string _retryText;
        private string _cancelText;
        private iSessionService sessionService;
        private iLanguageService languageService;

        /// <summary>
        /// <see cref="ICommand"/> to retry the add credit transaction
        /// </summary>
        public ICommand RetryCommand { get; set;}

        /// <summary>
        /// <see cref="ICommand"/> to cancel the add credit transaction
        /// </summary>
        public ICommand CancelCommand { get; set; }

        public ICommand ViewLoadedCommand { get; set; }

        public ICommand ViewUnloadedCommand { get; set; }



        /// <summary>
        /// The display text that reports the add credit failure
        /// </summary>
        public string AddCreditFailureText
        {
            get { return _addCreditFailureText; }
            set
            {
                _addCreditFailureText = value;
                RaisePropertyChanged("AddCreditFailureText");
            }
        }

        public string RetryText
        {
            get { return _retryText; }
            set
            {
                _retryText = value;
                RaisePropertyChanged("RetryText");
            }
        }

        /// <summary>
        /// The cancel text.
        /// </summary>
        public string CancelText
        {
            get { return _cancelText; }
            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }


        public AddCreditFailureViewModel(iSessionService sessionService, iLanguageService lngSvc)
        {
            this.sessionService = sessionService;
            this.languageService = lngSvc;

            CancelCommand = new RelayCommand(Cancel);
            RetryCommand = new RelayCommand(Retry);

            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += AddCreditFailureViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void AddCreditFailureViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
        }

        /// <summary>
        /// Run when view loads
        /// </summary>
        private void ViewLoaded()
        {
            // The text is read again on every load rather than in the constructor, because this
            // view model may be reused across sessions in different languages.
            AddCreditFailureText = languageService.GetValueToUpper("ADD_CREDIT_FAILURE");
            RetryText = languageService.GetValueToUpper("RETRY");
            CancelText = languageService.GetValueToUpper("CANCEL");
        }

        /// <summary>
        /// Run when view unloads
        /// </summary>
        private void ViewUnloaded()
        {
        }


        /// <summary>
        /// Canceels the add credit transaction and shows view <see cref="StoredValueManageAccountControl"/>
        /// </summary>
        private void Cancel()
        {
            // Back to account management; the dialog closes itself after 10000 ms if nothing is
            // pressed.
            MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = typeof(StoredValueManageAccountControl), DialogTimeout = new DialogTimeoutMessage { Timeout = 10000 } }, "Cancel"));
        }

        /// <summary>
        /// Runs the the add credit transaction again and shows the view <see cref="AddCreditPresentCardControl"/>
        /// </summary>
        private void Retry()
        {
            // Sent through the dispatcher so the dialog switch happens on the UI thread even when
            // Retry is called from elsewhere.
            Application.Current.Dispatcher.Invoke((Action)(() => {
                // No DialogTimeout is set, so the present-card screen stays until a swipe, an
                // error or a cancel.
                MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = typeof(AddCreditPresentCardControl) }, nameof(AddCreditPresentCardControl)));
            }));
        }
    }
}
