/*
 * Backs the screen shown when a receipt email address fails validation. Email holds the address
 * for display, and EmailFailedText gets a localized, upper-cased message on load. While the view
 * is loaded it listens for dialog timeout messages and answers each one with a "ReturnToAdminMenu"
 * dialog window message carrying ReturnType. Loading registers the listener and unloading removes
 * it and resets ReturnType to null, so load and unload must come in pairs.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using LanguageService;
using System;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    public class ReceiptEmailValidationFailedViewModel : ViewModelBase
    {
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// Plain auto-property that raises no change notification, unlike Email. It is read only
        /// when a timeout arrives.
        /// </summary>
        public Type ReturnType { get; set; }
        private string email;
        public string Email
        {
            get { return email; }
            set
            {
                email = value;
                RaisePropertyChanged("Email");
            }
        }

        private string _emailFailedText;
        public string EmailFailedText
        {
            get { return _emailFailedText; }
            set
            {
                _emailFailedText = value;
                RaisePropertyChanged("EmailFailedText");
            }
        }

        private iLanguageService languageService;

        public ReceiptEmailValidationFailedViewModel(iLanguageService lngSvc)
        {
            languageService = lngSvc;
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        private void ViewLoaded()
        {
            EmailFailedText = languageService.GetValueToUpper("EMAIL_VALIDATION_FAILED");

            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
        }

        private void ViewUnloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);

            ReturnType = null;
        }

        /// <summary>
        /// The handler stays registered until unload, so every timeout received while the view is
        /// loaded sends another return message. Dispatcher.Invoke runs the send synchronously on
        /// the UI thread.
        /// </summary>
        public void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage()
                {
                    UserControlType = ReturnType,
                }, "ReturnToAdminMenu"));
            });
        }
    }
}
