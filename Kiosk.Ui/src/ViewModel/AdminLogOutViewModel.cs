/*
 * Shows a localized logout message and a login button that reopens the admin login dialog. Loading
 * the view fetches the LOGOUT_MESSAGE text in upper case. Login sends a messenger notification
 * tagged OpenAdminMenu that names AdminLogInControl as the dialog content and carries a timeout
 * setting.
 */
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Data.Entity.Core;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    public class AdminLogOutViewModel : ViewModelBase
    {
        public ICommand LoginCommand { get; private set; }
        private LanguageService.iLanguageService languageService;

        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        private string _messageText;
        public string MessageText
        {
            get
            {
                return _messageText;
            }
            set
            {
                _messageText = value;
                RaisePropertyChanged("MessageText");
            }
        }

        /// <summary>
        /// Only the language service is injected; MessageText stays null until ViewLoadedCommand
        /// runs.
        /// </summary>
        public AdminLogOutViewModel(LanguageService.iLanguageService lngSvc)
        {
            languageService = lngSvc;
            LoginCommand = new RelayCommand(Login);

            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        private void ViewLoaded()
        {
            MessageText = languageService.GetValueToUpper("LOGOUT_MESSAGE");
        }

        private void ViewUnloaded()
        {
        }


        private void Login()
        {
            DialogWindowMessage message = new DialogWindowMessage();
            // The dialog shows the keypad login control, whose view model checks the entered
            // password.
            message.UserControlType = typeof(AdminLogInControl);                        
            // Attaches a DialogTimeoutMessage with Timeout 20000; the login view model listens for
            // NotificationMessage<DialogTimeoutMessage> while its view is loaded.
            message.DialogTimeout = new DialogTimeoutMessage() { Timeout = 20000 };                        

            NotificationMessage<DialogWindowMessage> openMessage =
                new NotificationMessage<DialogWindowMessage>(message, "OpenAdminMenu");
            MessengerInstance.Send(openMessage);
        }
    }
}
