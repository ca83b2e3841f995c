/*
 * Shows a localized welcome message and keeps it current. While the view is loaded it listens for
 * ChangeLanguageMessage notifications and rebuilds the text on each one. Unloading unregisters, so
 * a hidden view stops reacting to language changes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using LanguageService;
using SessionService;
using System;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    public class WelcomeMessageViewModel : ViewModelBase
    {
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        private string welcomeMessage;
        public string WelcomeMessage
        {
            get { return welcomeMessage; }
            set { welcomeMessage = value; RaisePropertyChanged("WelcomeMessage"); }
        }

        private iLanguageService languageService;

        public WelcomeMessageViewModel(iLanguageService lngSvc)
        {
            languageService = lngSvc;

            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        private void ViewLoaded()
        {
            GetText();
            MessengerInstance.Register<NotificationMessage<ChangeLanguageMessage>>(this, UpdateText);
        }

        private void GetText()
        {            
            // Environment.NewLine fills format argument {0}, so a placeholder in the localized
            // string becomes a line break.
            WelcomeMessage = string.Format(languageService.GetValueToUpper("WELCOME_MESSAGE"), Environment.NewLine);
        }

        private void ViewUnloaded()
        {
            // This must match the registration in ViewLoaded, with the same recipient and handler,
            // so that exactly that subscription is removed.
            MessengerInstance.Unregister<NotificationMessage<ChangeLanguageMessage>>(this, UpdateText);
        }

        private void UpdateText(NotificationMessage<ChangeLanguageMessage> msg)
        {
            GetText();
        }
    }
}
