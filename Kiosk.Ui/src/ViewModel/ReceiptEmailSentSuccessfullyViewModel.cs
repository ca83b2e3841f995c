/*
 * Backs the screen shown after a receipt email is sent. When the view loads it fills EmailSentText
 * with a localized, upper-cased message and starts listening for dialog timeout messages. On a
 * timeout it stops listening and, on the UI thread, sends a dialog window message with the
 * "ReturnToAdminMenu" notification that carries ReturnType. Unloading also stops listening and
 * resets ReturnType to null, so ReturnType must be assigned again before the next showing.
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
    public class ReceiptEmailSentSuccessfullyViewModel : ViewModelBase
    {
        /// <summary>
        /// Control type handed back on timeout. Nothing in this class sets it to a non-null value,
        /// and it is null after unload.
        /// </summary>
        private Type returnType;
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public Type ReturnType
        {
            get { return returnType; }
            set
            {
                returnType = value;
                RaisePropertyChanged("ReturnType");
            }
        }

        private string _emailSentText;
        public string EmailSentText
        {
            get { return _emailSentText; }
            set
            {
                _emailSentText = value;
                RaisePropertyChanged("EmailSentText");
            }
        }

        private iLanguageService languageService;

        public ReceiptEmailSentSuccessfullyViewModel(iLanguageService lngSvc)
        {
            languageService = lngSvc;
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        private void ViewUnloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);

            ReturnType = null;
        }

        private void ViewLoaded()
        {
            EmailSentText = languageService.GetValueToUpper("EMAIL_SENT_SUCCESSFULLY");

            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
        }

        public void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            // Invoke blocks until the lambda has run on the UI thread, so the send happens there
            // whichever thread delivered the timeout.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Unregistering before sending means a second timeout message cannot send a second
                // return request while this view is still loaded.
                MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);

                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage()
                {
                    UserControlType = ReturnType,
                }, "ReturnToAdminMenu"));
            });
        }
    }
}
