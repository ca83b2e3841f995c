/*
 * Shows a localized message that loading a stored value account failed, alongside a cancel button.
 * ViewLoaded fills both captions from the language service each time the view appears. Cancel, run
 * through the UI thread's dispatcher, asks for the stored value user input control with no
 * timeout.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using LanguageService;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    public class StoredValueManageFailViewModel : ViewModelBase
    {
        #region Private Fields

        string _svLoadFailText;
        private string _cancelText;

        /// <summary>
        /// Used only by ViewLoaded to fetch the upper-case captions.
        /// </summary>
        private LanguageService.iLanguageService languageService;

        #endregion Private Fields

        #region Public Constructors

        public ICommand CancelCommand { get; private set; }

        public ICommand ViewLoadedCommand { get; private set; }

        public ICommand ViewUnloadedCommand { get; private set; }

        public string SVLoadFailText
        {
            get
            {
                return _svLoadFailText;
            }

            set
            {
                _svLoadFailText = value;
                RaisePropertyChanged("SVLoadFailText");
            }
        }

        public string CancelText
        {
            get
            {
                return _cancelText;
            }

            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }

        public StoredValueManageFailViewModel(LanguageService.iLanguageService lngSvc)
        {
            this.languageService = lngSvc;
            // The command takes an object parameter, which Cancel ignores.
            CancelCommand = new RelayCommand<object>(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        #endregion Public Constructors

        #region Private Methods

        private void ViewLoaded()
        {
            // The captions are fetched on every load rather than in the constructor, so each
            // showing reads the language service's current values.
            SVLoadFailText = languageService.GetValueToUpper("STORED_VALUE_ACCOUNT_LOAD_FAILURE");
            CancelText = languageService.GetValueToUpper("CANCEL");
        }

        private void ViewUnloaded()
        {
        }

        private void Cancel(object obj)
        {
            // Dispatcher.Invoke sends the message from the UI thread, so the recipients that open
            // the next control run there even if the command is executed elsewhere.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                    new DialogWindowMessage()
                                    {
                                        DialogTimeout = null,
                                        UserControlType = typeof(View.StoredValueManageUserInputControl)
                                    }, "StoredValueManageUserInput"));
            });
        }

        #endregion Private Methods
    }
}
