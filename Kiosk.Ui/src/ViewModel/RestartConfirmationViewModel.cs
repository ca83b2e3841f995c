/*
 * Asks for confirmation before a reboot. On load it fills the upper-cased message and button
 * captions. Yes starts the application's Reboot on a background task, and Cancel sends a
 * CloseDialogue message. It keeps no other state, and unloading does nothing.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using LanguageService;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
	public class RestartConfirmationViewModel : ViewModelBase
    {
        #region Properties
        #region Commands
        public ICommand YesCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion Commands

        #region Swappable Text
        string _message;
        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                RaisePropertyChanged("Message");
            }
        }

        string _yesText;
        public string YesText
        {
            get { return _yesText; }
            set
            {
                _yesText = value;
                RaisePropertyChanged("YesText");
            }
        }

        string _cancelText;
        public string CancelText
        {
            get { return _cancelText; }
            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }
        #endregion Swappable Text

        #endregion Properties

        LanguageService.iLanguageService languageService;

        #region Constructor
        public RestartConfirmationViewModel(LanguageService.iLanguageService lngSvc)
        {
            languageService = lngSvc;

            YesCommand = new RelayCommand(Yes);
            CancelCommand = new RelayCommand(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }
        #endregion Constructor

        #region Methods
        #region Events
        void ViewLoaded()
        {
            // Captions are read again on each load, so a language change between showings takes
            // effect.
            Message = languageService.GetValueToUpper("RESTART_CONFIRMATION");
            YesText = languageService.GetValueToUpper("YES");
            CancelText = languageService.GetValueToUpper("CANCEL");
        }

        void ViewUnloaded()
        {
        }

        void Yes()
        {
            // StartNew runs Reboot on a thread pool thread, so the command returns at once without
            // waiting for it.
            Task.Factory.StartNew(() =>
            {
                ((App)Application.Current).Reboot();
            });
        }

        void Cancel()
        {
            // Closes the dialog without rebooting; nothing was started, so nothing needs undoing.
            MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = null }, "CloseDialogue"));
        }
        #endregion Events
        #endregion Methods
    }
}
